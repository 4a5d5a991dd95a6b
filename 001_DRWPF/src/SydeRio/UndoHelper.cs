/*
 * Keeps undo and redo history for the document by holding a cached tree of serialised snapshots
 * (document, sections, musicians, voices, bars) and comparing it with the live document. A change
 * is recorded by starting at a level (StartUndoState, StartUndoState_IfLegal or
 * StartUndoState_HigherLevel), adding the locations about to change (AddToUndoState), and closing
 * with CompleteUndoState. Because the cache is only refreshed at completion, the snapshots
 * gathered in between still describe the document before the edit, and those become the pushed
 * undo entry. Undo and Redo pop an entry, store the current state of the same locations on the
 * opposite stack, then deserialise the saved streams back into the document. All state is static,
 * so only one recording can be open at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using DRWPF.ControlLibrary;
using Sanford.Multimedia.Midi;

namespace DRWPF.SydeRio
{
    public static class UndoHelper
    {
        /// <summary>
        /// Main control used by UndoRedo to set the document or loaded section and to delete and
        /// insert musicians and voices; it must be assigned before any of those restores run.
        /// </summary>
        public static MainControl mc;

        /// <summary>
        /// Each entry is one undoable step: an array of operations that all share one level. The
        /// capacity is 20, and the callback given disposes every operation of an array.
        /// </summary>
        private readonly static CircularBuffer<UndoOperation[]> UndoRollbacks = new CircularBuffer<UndoOperation[]>(20, 
            (a => GenMethods.ForEach(a, uo => uo.Dispose())));
        private readonly static CircularBuffer<UndoOperation[]> RedoRollbacks = new CircularBuffer<UndoOperation[]>(20,
            (a => GenMethods.ForEach(a, uo => uo.Dispose())));
        /// <summary>
        /// Also reports true while a recording holds states, even if the undo buffer is still
        /// empty.
        /// </summary>
        public static bool UndoOperationsAvailable { get { return UndoRollbacks.Length > 0 || undoRecording_States.Any(); } }
        public static bool RedoOperationsAvailable { get { return RedoRollbacks.Length > 0; } }
        /// <summary>
        /// Takes the highest level in the top entry. Since all operations of an entry share one
        /// level, this is that entry's level. Reading it from an empty buffer depends on
        /// CircularBuffer.Peek.
        /// </summary>
        public static UndoLevel PeekNextUndo { get { return UndoRollbacks.Peek().Max(a => a.level); } }
        public static UndoLevel PeekNextRedo { get { return RedoRollbacks.Peek().Max(a => a.level); } }

        /// <summary>
        /// True while a recording is open. It is also true after StartUndoState(NoUndoRecording) or
        /// a higher-level start, because both set the internal listen suppression.
        /// </summary>
        public static bool Undo_RecordingATM { get { return undoRecording_Level != UndoLevel.NoUndoRecording || undoRecording_suppressListen; } }
        /// <summary>
        /// Start suppression: while set, no recording can begin and no locations are added.
        /// AddSuppressListen, Freeze and the RollBack calls change it.
        /// </summary>
        private readonly static SuppressionStateHolder undoStart_suppressListen = new SuppressionStateHolder(false);
        /// <summary>
        /// End suppression: while set, CompleteUndoState returns at once. Only Freeze sets it.
        /// </summary>
        private readonly static SuppressionStateHolder undo_suppressEnd = new SuppressionStateHolder(false);
        /// <summary>
        /// Level of the open recording. CompleteUndoState tags every stored operation with it, and
        /// AddToUndoState uses it to pick which cached node to record.
        /// </summary>
        private static UndoLevel undoRecording_Level = UndoLevel.NoUndoRecording;
        /// <summary>
        /// When true, AddToUndoState ignores new locations. A higher-level start sets it so that
        /// its own snapshots are not mixed with finer ones.
        /// </summary>
        private static bool undoRecording_suppressListen = false;
        /// <summary>
        /// Pairs each recorded pre-change snapshot with its location. CompleteUndoState empties the
        /// list.
        /// </summary>
        private readonly static List<Tuple<UndoState, LocationDoc_Doc>> undoRecording_States = new List<Tuple<UndoState, LocationDoc_Doc>>();
        public static event EventHandler UndoOrRedoListChanged;
        /// <summary>
        /// NotifyDocUnloaded returns early while this is set, so the stacks survive any unload
        /// notice raised during a restore.
        /// </summary>
        public static bool UndoOrRedoInProgress { get; private set; }
        /// <summary>
        /// Resolved from the current session on each access, so it follows session changes.
        /// </summary>
        private static Deserialiser SModel { get { return Session.SessionCurrent.Serialiser.SModel; } }

        /// <summary>
        /// Refreshes the cache at one location from the live document. For Document, the whole tree
        /// is rebuilt and the old one disposed. For lower levels, the old node is found in its
        /// parent's Children (level plus one is taken as the parent level) and replaced. For
        /// example, Bar at section 0, musician 1, voice 0, bar 3 swaps entry 3 of that voice node
        /// for a new serialisation of that bar. The location must already exist in the cache, or
        /// IndexOf gives -1 and the indexer throws.
        /// </summary>
        public static void UpdateUndoStates(UndoLevel level, LocationDoc_Doc loc)
        {
            if (level == UndoLevel.Document)
            {
                if (undo_CachedStates != null) { undo_CachedStates.Dispose(); }
                undo_CachedStates = GenerateUndoState(level, loc);
            }
            else
            {
                UndoState replaceThis = GetCachedState(loc, level);
                UndoState replaceWith = GetCachedState(loc, (UndoLevel)((byte)level + 1));
                int replaceIndex = replaceWith.Children.IndexOf(replaceThis);
                replaceWith.Children[replaceIndex] = GenerateUndoState(level, loc);
            }
        }

        /// <summary>
        /// Builds a snapshot tree by recursion. Only bar nodes carry serialised data; voice,
        /// musician, section and document nodes hold only Children, one per bar, voice, musician or
        /// section in document order.
        /// </summary>
        private static UndoState GenerateUndoState(UndoLevel level, LocationDoc_Doc loc)
        {
            // These lookups depend on the enum order Bar < Voice < Musician < Section. Each object
            // is fetched only when the level is at or below its own. For Bar, the chain walks
            // section to musician to voice to bar.
            Section numSect = (int)level <= (int)UndoLevel.Section ? Session.SessionCurrent.Doc.Sections[loc.SectionIndex] : null;
            Musician_Silverlight numMuso = (int)level <= (int)UndoLevel.Musician ? numSect.Music[loc.MusicianNumber] : null;
            Voice numVoice = (int)level <= (int)UndoLevel.Voice ? numMuso.Music[loc.VoiceIndex] : null;
            Bar numBar = level == UndoLevel.Bar ? numVoice.Bars[loc.BarNumber] : null;
            switch (level)
            {
                case UndoLevel.Bar:
                    return new UndoState
                    {
                        ms = SModel.Serialise(numBar)
                    };
                // The child locations copy the parent indices and set only the next index down, so
                // GetCachedState can address the tree by indices alone.
                case UndoLevel.Voice:
                    {
                        UndoState c = new UndoState();
                        for (int i = 0; i < numVoice.Bars.Count; i++)
                        {
                            LocationDoc_Doc l = new LocationDoc_Doc
                                {
                                    SectionIndex = loc.SectionIndex,
                                    MusicianNumber = loc.MusicianNumber,
                                    VoiceIndex = loc.VoiceIndex,
                                    BarNumber = i
                                };
                            c.Children.Add(GenerateUndoState(UndoLevel.Bar, l));
                        }
                        return c;
                    }
                case UndoLevel.Musician:
                    {
                        UndoState b = new UndoState();
                        for (int i = 0; i < numMuso.Music.Count; i++)
                        {
                            LocationDoc_Doc l = new LocationDoc_Doc
                                {
                                    SectionIndex = loc.SectionIndex,
                                    MusicianNumber = loc.MusicianNumber,
                                    VoiceIndex = i
                                };
                            b.Children.Add(GenerateUndoState(UndoLevel.Voice, l));
                        }
                        return b;
                    }
                case UndoLevel.Section:
                    {
                        UndoState b = new UndoState();
                        for (int i = 0; i < numSect.Music.Count; i++)
                        {
                            LocationDoc_Doc l = new LocationDoc_Doc
                                {
                                    SectionIndex = loc.SectionIndex,
                                    MusicianNumber = i
                                };
                            b.Children.Add(GenerateUndoState(UndoLevel.Musician, l));
                        }
                        return b;
                    }
                // Document is the fallback for any level the cases above do not name.
                case UndoLevel.Document:
                default:
                    {
                        UndoState b = new UndoState();
                        for (int i = 0; i < Session.SessionCurrent.Doc.Sections.Count; i++)
                        {
                            LocationDoc_Doc l = new LocationDoc_Doc
                                {
                                    SectionIndex = i
                                };
                            b.Children.Add(GenerateUndoState(UndoLevel.Section, l));
                        }
                        return b;
                    }
                // Records only which section was loaded; no stream is serialised.
                case UndoLevel.SectionLoaded:
                    return new UndoState
                    {
                        SectionLoaded = loc.SectionIndex
                    };
            }
        }

        /// <summary>
        /// A default location is enough here, since document-level snapshots ignore the indices.
        /// </summary>
        public static void StartUndoState_HigherLevel_Document()
        {
            StartUndoState_HigherLevel(UndoLevel.Document, new[] { new LocationDoc_Doc() });

        }

        public static void StartUndoState_HigherLevel_Section(Section sect)
        {
            StartUndoState_HigherLevel(
                UndoLevel.Section, new[] { sect.GetLocationDoc_Doc() }
            );
        }

        public static void StartUndoState_HigherLevel_Muso(Musician_Silverlight muso)
        {
            StartUndoState_HigherLevel(
                UndoLevel.Musician, new[] { muso.GetLocationDoc_Doc() }
            );
        }

        public static void StartUndoState_HigherLevel_Voice(Voice V)
        {
            StartUndoState_HigherLevel(
                UndoLevel.Voice, new[] { V.GetLocationDoc_Doc() }
            );
        }

        /// <summary>
        /// Takes one voice-level snapshot for every voice of every musician in every section.
        /// </summary>
        public static void StartUndoState_HigherLevel_AllVoices()
        {
            StartUndoState_HigherLevel(
                UndoLevel.Voice, 
                    Session.SessionCurrent.Doc.Sections.SelectMany(a => a.Music).SelectMany(a => a.Music).Select(a => a.GetLocationDoc_Doc())
            );
        }

        /// <summary>
        /// Begins or raises a recording to a coarser level, then snapshots the given locations
        /// right away. These snapshots are taken before the caller's change, so they serve as the
        /// undo data. Afterwards the internal listen suppression blocks further AddToUndoState
        /// calls until CompleteUndoState.
        /// </summary>
        public static void StartUndoState_HigherLevel(UndoLevel ul, IEnumerable<LocationDoc_Doc> Items2AddToUndo)
        {
            // Does nothing while start suppression is on. The empty list passed next means only
            // the recording level is set there, with no locations added.
            if (undoStart_suppressListen.Suppress) { return; }
            // start undo
            if (!StartUndoState_IfLegal(ul, Enumerable.Empty<LocationDoc_Doc>(),false)
                && undoRecording_Level == UndoLevel.Bar && ul != UndoLevel.Bar)
            {
                // A bar-level recording in progress is raised to the requested level; its bar
                // entries give way to the higher-level snapshots taken below.
                foreach (Tuple<UndoState, LocationDoc_Doc> t in undoRecording_States) { UpdateUndoStates(UndoLevel.Bar, t.Item2); }
                // The bar cache was refreshed in the loop above, so the dropped bar entries leave
                // no stale cache behind.
                undoRecording_States.Clear();
                undoRecording_Level = ul;
            }
            // add higher-level undo items
            foreach (LocationDoc_Doc l in Items2AddToUndo)
            {
                // Each higher-level snapshot is taken now, before the caller edits, and is added
                // directly, bypassing AddToUndoState and its checks.
                UndoState state = SerialiseState(ul, l);
                undoRecording_States.Add(new Tuple<UndoState, LocationDoc_Doc>(state, l));
            }   
            // prevent start or undo listening until undo operation completed
            undoRecording_suppressListen = true;
        }

        /// <summary>
        /// Serialises the live object at a coarse level and attaches the stream to a shallow clone
        /// of the matching cache node. The cache itself is left unchanged. Bar is not handled and
        /// throws NotSupportedException, so bar callers read the cache instead.
        /// </summary>
        private static UndoState SerialiseState(UndoLevel ul, LocationDoc_Doc l)
        {
            MemoryStream MS;
            // At Document level the whole save file is used, not the cache tree.
            if (ul == UndoLevel.Document) { MS = Serialisation.GetSaveFile(SModel); }
            else if (ul == UndoLevel.Section) { MS = SModel.Serialise(Session.SessionCurrent.Doc.GetSection(l)); }
            else if (ul == UndoLevel.Musician) { MS = SModel.Serialise(Session.SessionCurrent.Doc.GetMusician(l)); }
            else if (ul == UndoLevel.Voice) { MS = SModel.Serialise(Session.SessionCurrent.Doc.GetVoice(l)); }
            else if (ul == UndoLevel.SectionLoaded) { MS = null; }
            else { throw new NotSupportedException(); }
            // For SectionLoaded, GetCachedState gives a new node holding the currently loaded
            // section index, and the stream is null.
            UndoState state = GetCachedState(l, ul).ShallowClone(MS);
            return state;
        }

        /// <summary>
        /// Returns true only when this call opened the recording; that caller then owns the
        /// matching CompleteUndoState. If a recording is already open, the locations are still
        /// added to it and the result is false. Under start suppression nothing happens and the
        /// result is false.
        /// </summary>
        public static bool StartUndoState_IfLegal(UndoLevel ul, IEnumerable<LocationDoc_Doc> Items2AddToUndo, bool automaticallyAddRelevantBars)
        {
            bool start_precreate = false;
            if (!undoStart_suppressListen.Suppress) // if start suppression is off && start undo listening is on
            {
                if (!Undo_RecordingATM) // if there's no undo-ing operation in progress
                {
                    StartUndoState(ul); // begin undo listening
                    start_precreate = true; // signal to the method caller that they should CompleteUndoState after their undo-ing operation completes
                }
                GenMethods.ForEach(Items2AddToUndo, a => AddToUndoState(a, automaticallyAddRelevantBars)); // keep an undo loc
            }
            return start_precreate;
        }
        /// <summary>
        /// Opens a recording at a level. Any real level clears the redo stack, since new edits make
        /// redo history stale. Listeners are notified of the change.
        /// </summary>
        public static void StartUndoState(UndoLevel ul)
        {
            if (!undoStart_suppressListen.Suppress)
            {
                undoRecording_Level = ul;
                if (undoRecording_Level == UndoLevel.NoUndoRecording) { undoRecording_suppressListen = true; } // causes problems otherwise;
                else
                {
                    // A NoUndoRecording start skips this branch, so redo history is kept.
                    RedoRollbacks.Clear();
                    NotifyUndoListChanged();
                }
            }
        }

        public static void AddToUndoState(LocationDoc_Doc loc) { AddToUndoState(loc, true); }
        /// <summary>
        /// Must run before the change at the location, while the cache still holds its old content.
        /// Otherwise the stored snapshot would equal the edited state.
        /// </summary>
        public static void AddToUndoState(LocationDoc_Doc loc, bool automaticallyAddRelevantBars)
        {
            // Notes: it's possible to perform an undo or a redo without a complimentary recording of redo or undo. Just don't subscribe the method that invokes these
            // to the appropriate events. Many other direct changes to the doc can be undone.
            // Be careful that you CompleteUndoState on every Undo operation
            if (!undoRecording_suppressListen && !undoStart_suppressListen.Suppress)
            {
                // Reads the cache node at the open recording's level. At Voice level, for example,
                // a bar location records its whole voice node.
                UndoState retrievedState = GetCachedState(loc, undoRecording_Level);
                if (!undoRecording_States.Any(a => a.Item1 == retrievedState)) // stops ranging info from generating duplicate entries in the list
                { undoRecording_States.Add(new Tuple<UndoState, LocationDoc_Doc>(retrievedState, loc)); }
                // Bars linked through marks are added together with the edited bar. They are added
                // with the flag false to avoid re-walking links that GetRelatedBars has already
                // followed.
                if (automaticallyAddRelevantBars && undoRecording_Level == UndoLevel.Bar)
                {
                    List<Tuple<UndoState, LocationDoc_Doc>> additionalItems_A = GetRelatedBars(new[] { loc }, UndoLevel.Bar);
                    additionalItems_A.ForEach(a => AddToUndoState(a.Item2,false));
                }
            }
        }
        /// <summary>
        /// Closes the recording. It turns the recorded pre-change snapshots into an undo entry,
        /// refreshes the cache to the new document state, and resets the recording state. This
        /// reset happens even when nothing was recorded, as long as end suppression is off.
        /// </summary>
        public static void CompleteUndoState()
        {
            if (undo_suppressEnd.Suppress) { return; }
            // When nothing was recorded, the state is still reset below but listeners are not
            // notified.
            bool postProcess = undoRecording_States.Any();
            if (postProcess)
            {
                // state storage
                UndoOperation[] uo_A = undoRecording_States.Select(
                    a => new UndoOperation
                        {
                            level = undoRecording_Level,
                            loc = a.Item2,
                            ms = a.Item1.ms
                        }).ToArray();
                // Refreshing is skipped for SectionLoaded, since that level has no cache node of
                // its own.
                if (undoRecording_Level != UndoLevel.SectionLoaded)
                {
                    foreach (Tuple<UndoState, LocationDoc_Doc> tuple in undoRecording_States)
                    { UpdateUndoStates(undoRecording_Level, tuple.Item2); }
                }

                // After the refresh, the cache holds the edited bar. A bar whose bytes are
                // unchanged, for example one recorded but never altered, is dropped. If every bar
                // is dropped, no entry is pushed.
                if (undoRecording_Level == UndoLevel.Bar)
                {
                    uo_A = uo_A.Where(a => !EntriesMatch(a.ms, GetCachedState(a.loc, UndoLevel.Bar).ms)).ToArray();
                }

                // do we post state to the undo list?
                if (uo_A.Any())
                {
                    switch (undoRecording_Level)
                    {
                        case UndoLevel.Bar:
                            List<Tuple<UndoState, LocationDoc_Doc>> additionalItems_A = 
                                GetRelatedBars(uo_A.Select(a => a.loc).ToArray(), undoRecording_Level);

                            // The linked bars are fetched from the current cache, so one undo step
                            // restores them along with the changed bars.
                            uo_A = uo_A.Concat(additionalItems_A.Select(a => new UndoOperation
                                        {
                                            level = undoRecording_Level,
                                            loc = a.Item2,
                                            ms = a.Item1.ms
                                        })).ToArray();
                            break;
                    }
                    // Deep clones are stored, so the buffer owns its own streams, apart from the
                    // cache nodes whose streams were read above.
                    UndoRollbacks.Enqueue(uo_A.Select(a => a.DeepClone()).ToArray());
                    Session.SessionCurrent.Serialiser.ChangesMadeSinceLastSave = true;
                }
            }


            // Runs even when nothing was recorded, so every Start call is ended by the next
            // Complete.
            undoRecording_Level = UndoLevel.NoUndoRecording;
            undoRecording_suppressListen = false;
            undoRecording_States.Clear();
            if (postProcess) { NotifyUndoListChanged(); }
        }

        /// <summary>
        /// Gathers bars linked to the given bars through marks. It walks outward breadth first:
        /// each new bar found is appended to the list being scanned, so links of links are followed
        /// too. Only the bars beyond the input set are returned, each with its current cache node.
        /// </summary>
        private static List<Tuple<UndoState, LocationDoc_Doc>> GetRelatedBars(IEnumerable<LocationDoc_Doc> recItems, UndoLevel level)
        {
            List<Tuple<UndoState, LocationDoc_Doc>> rval = new List<Tuple<UndoState, LocationDoc_Doc>>();
            if (level == UndoLevel.Bar)
            {
                // return a list of additional bars to add

                // include all bars that obtained a ranging dependency referencing any barline on the tracked bar.
                // include all bars that obtained an AoI of MarkType dependency like a repeat

                List<LocationDoc_Doc> barsWithRangingInfo = new List<LocationDoc_Doc>();
                List<LocationDoc_Doc> barsToLookForRangings = recItems.ToList();
                // The loop uses an index because the list grows during the loop; a foreach would
                // throw when it changes.
                for (int i = 0; i < barsToLookForRangings.Count; i++)
                {
                    Bar bar = Session.SessionCurrent.Doc.GetBar(barsToLookForRangings[i]);
                    // Bars of the marks' parents, other than this bar itself.
                    IEnumerable<LocationDoc_Doc> barsRangingMark = bar.MyMarks.Marks.SelectMany(a => a.parents).Select(a => a.ParentBar).Where(a => a != bar).Select(a => a.GetLocationDoc_Doc());
                    // Bars holding mark-type area-of-interest dependants of this bar's marks.
                    // Dependants with no parent bar are skipped.
                    IEnumerable<LocationDoc_Doc> barsRangingMarkType = bar.MyMarks.SelectMany(a => a.GetMutualAOIDependants_MarkType()).Where(a => a.ParentBar != null).Select(a => a.ParentBar).Where(a => a != bar).Select(a => a.GetLocationDoc_Doc());
                    IEnumerable<LocationDoc_Doc> barRangings = barsRangingMark.Concat(barsRangingMarkType);
                    // Bars already scanned or queued are skipped, using a bar-level location
                    // compare, so a cycle of links ends the walk.
                    IEnumerable<LocationDoc_Doc> freshBarRangings = barRangings.Distinct().Where(a => !barsToLookForRangings.Any(c => c.Equals(a, UndoLevel.Bar)));
                    // keep track of the new results and append the new results to the collection we're running a loop based off
                    barsWithRangingInfo.AddRange(freshBarRangings);
                    barsToLookForRangings.AddRange(freshBarRangings);
                }
                // The results are matched with the cache as it is at this moment.
                rval.AddRange(barsWithRangingInfo.Distinct().Select(a => new Tuple<UndoState, LocationDoc_Doc>(GetCachedState(a, UndoLevel.Bar), a)));
            }
            return rval;
        }

        /// <summary>
        /// Before an entry is applied, captures the current state of the same locations and pushes
        /// it on the other stack. Passing false fills redo (during Undo) and passing true fills
        /// undo (during Redo). The entry must not be empty, since First is read.
        /// </summary>
        private static void SaveUndoRedo(UndoOperation[] uos, bool trueSavesUndoState)
        {
            LocationDoc_Doc[] Items2AddToUndo = uos.Select(a => a.loc).ToArray();
            // The level comes from the first operation, which is valid because every operation of
            // an entry shares one level.
            UndoOperation[] garbage = SaveUndoRedo_Sub(uos.First().level, Items2AddToUndo, trueSavesUndoState).Select(a => a.DeepClone()).ToArray();
            if (trueSavesUndoState) { UndoRollbacks.Enqueue(garbage); }
            else { RedoRollbacks.Enqueue(garbage); }
        }

        /// <summary>
        /// Builds operations holding the current state of each location. Bars come from the cache,
        /// which matches the live document after each completion or restore. Coarser levels are
        /// serialised fresh.
        /// </summary>
        private static UndoOperation[] SaveUndoRedo_Sub(UndoLevel ul, LocationDoc_Doc[] Items2AddToUndo, bool trueSavesUndoState)
        {
            Tuple<UndoState, LocationDoc_Doc>[] storageFl = new Tuple<UndoState, LocationDoc_Doc>[Items2AddToUndo.Length];
            for (int i = 0; i < Items2AddToUndo.Length; i++)
            {
                LocationDoc_Doc l = Items2AddToUndo[i];
                UndoState state;
                // For SectionLoaded, the stored location is replaced with the currently loaded
                // section. Applying this entry later goes back to that section.
                if (ul == UndoLevel.Bar) { state = GetCachedState(l, ul); }
                else if (ul == UndoLevel.SectionLoaded) { l = Session.SessionCurrent.LoadedSection.GetLocationDoc_Doc(); state = new UndoState(); }
                else { state = SerialiseState(ul, l); }
                storageFl[i] = new Tuple<UndoState, LocationDoc_Doc>(state, l);
            }

            UndoOperation[] garbage = storageFl.Select(a => new UndoOperation
            {
                level = ul,
                loc = a.Item2,
                ms = a.Item1.ms
            }).ToArray();

            return garbage;
        }

        /// <summary>
        /// Walks the cache tree by the location's indices, down to the given level. Document and
        /// any level not named here return the root. The cache must have been built, for example by
        /// NotifyDocLoaded.
        /// </summary>
        private static UndoState GetCachedState(LocationDoc_Doc loc, UndoLevel ul)
        {
            switch (ul)
            {
                case UndoLevel.Bar:
                    return undo_CachedStates.Children[loc.SectionIndex].Children[loc.MusicianNumber].Children[loc.VoiceIndex].Children[loc.BarNumber];
                case UndoLevel.Voice:
                    return undo_CachedStates.Children[loc.SectionIndex].Children[loc.MusicianNumber].Children[loc.VoiceIndex];
                case UndoLevel.Musician:
                    return undo_CachedStates.Children[loc.SectionIndex].Children[loc.MusicianNumber];
                case UndoLevel.Section:
                    return undo_CachedStates.Children[loc.SectionIndex];
                case UndoLevel.SectionLoaded:
                    // Builds a new node on every call instead of reading the cache, so two calls
                    // never give the same object.
                    return new UndoState { SectionLoaded = Session.SessionCurrent.LoadedSection.GetLocationDoc_Doc().SectionIndex };
                case UndoLevel.Document:
                default:
                    return undo_CachedStates;
            }
        }

        /// <summary>
        /// Root of the snapshot tree. It is null until the first Document-level update.
        /// </summary>
        private static UndoState undo_CachedStates;

        /// <summary>
        /// Ends the open recording once all safe actions are finished.
        /// </summary>
        public static void NotifyAllSafeActionsCompleted() { CompleteUndoState(); }

        /// <summary>
        /// Compares two streams byte by byte. Both are rewound first, which callers see as a side
        /// effect.
        /// </summary>
        public static bool EntriesMatch(MemoryStream ms1, MemoryStream ms2)
        {
            ms1.Position = 0;
            ms2.Position = 0;
            // The lengths are compared first, so streams of different sizes are never copied to
            // arrays.
            bool rval = ms1.Length == ms2.Length;
            rval = rval && GenMethods.ArrayContentsMatch(ms1.ToArray(), ms2.ToArray());
            return rval;
        }

        /// <summary>
        /// Start suppression goes through a SuppressionStateHolder, so RollBack goes back to the
        /// earlier value through that holder, not straight to false.
        /// </summary>
        public static void AddSuppressListen() { undoStart_suppressListen.Suppress = true; }
        public static void RollBackSuppressListen() { undoStart_suppressListen.RollBack(); }
        /// <summary>
        /// Suppress end and internal listening. Always remember to call Release()
        /// </summary>
        public static void Freeze() { undo_suppressEnd.Suppress = true; undoRecording_suppressListen = true; undoStart_suppressListen.Suppress = true; }
        /// <summary>
        /// Return to a standard state; allow an undo state to be recorded when the current procedure completes (manually).
        /// </summary>
        public static void Release()
        { undo_suppressEnd.RollBack(); undoRecording_suppressListen = false; undoStart_suppressListen.RollBack(); if(!Session.SessionCurrent.SafeActionHelper_Global.SafeActionInProgress) { CompleteUndoState(); } }

        /// <summary>
        /// Pops the latest undo entry, saves the current state of the same locations as redo, then
        /// restores the saved streams. Reading from an empty buffer depends on CircularBuffer.Pop,
        /// so callers check UndoOperationsAvailable first.
        /// </summary>
        public static void Undo()
        {
            UndoOrRedoInProgress = true;
            UndoOperation[] uo_A = UndoRollbacks.Pop();
            // Must come before UndoRedo, while the document still holds the state to redo.
            SaveUndoRedo(uo_A, false);
            UndoRedo(uo_A);
            UndoOrRedoInProgress = false;
            NotifyUndoListChanged();
        }

        /// <summary>
        /// Mirrors Undo: the current state goes back onto the undo stack before the redo data is
        /// applied.
        /// </summary>
        public static void Redo()
        {
            UndoOrRedoInProgress = true;
            UndoOperation[] uo_A = RedoRollbacks.Pop();
            SaveUndoRedo(uo_A, true);
            UndoRedo(uo_A);
            UndoOrRedoInProgress = false;
            NotifyUndoListChanged();
        }

        /// <summary>
        /// Writes an entry's streams back into the document, then disposes the operations. Each
        /// restore runs inside a safe action registered with NoUndoRecording, and is chosen by the
        /// level of the first operation.
        /// </summary>
        private static void UndoRedo(UndoOperation[] uos)
        {
            // A document-level entry holds one full save file, so only the first operation is
            // read.
            if (uos.First().level == UndoLevel.Document)
            {
                MainControl.SetDocument_Safe_Step1();
                MemoryStream rbDoc = uos.First().ms;
                rbDoc.Position = 0;
                object key_SAFE_Undo = new object();
                Session.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(key_SAFE_Undo, UndoLevel.NoUndoRecording);
                Document_Silverlight newDocSL = Session.SessionCurrent.Serialiser.ReadProjectFile(rbDoc, out string filename, out bool cancelled);
                // The document is replaced only if reading succeeded and was not cancelled;
                // otherwise the current document stays.
                if (!cancelled && newDocSL != null) { mc.SetDocument_Safe_Step2(newDocSL); }
                Session.SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(key_SAFE_Undo);
            }
            else if (uos.First().level == UndoLevel.SectionLoaded)
            {
                object key_SAFE_Undo = new object();
                Session.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(key_SAFE_Undo, UndoLevel.NoUndoRecording);
                mc.SetSection_Unsafe(Session.SessionCurrent.Doc.Sections[uos[0].loc.SectionIndex]);
                Session.SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(key_SAFE_Undo);            
            }
            else
            {
                object key_SAFE_Undo = new object();
                Session.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(key_SAFE_Undo, UndoLevel.NoUndoRecording);

                List<IProtoSerialisable_HeirachialPostMod> applyPostSerMethods = new List<IProtoSerialisable_HeirachialPostMod>();
                UndoLevel ul = uos.First().level;

                // Holds one slot per bar operation. Since an entry's operations share one level,
                // at Bar level this equals the entry length, so the index i used below stays in
                // range.
                KeyValuePair<ObservableCollection2<Bar>, bool>[] barList = new KeyValuePair<ObservableCollection2<Bar>, bool>[uos.Count(a => a.level == UndoLevel.Bar)];
                // Every bar to be replaced is prepared for disposal before any bar is disposed or
                // replaced.
                for (int i = 0; i < uos.Length; i++)
                {
                    UndoOperation uo = uos[i];
                    if (uo.level == UndoLevel.Bar) {Session.SessionCurrent.Doc.GetBar(uo.loc).Dispose_Prep(); }
                }

                for (int i = 0; i < uos.Length; i++)
                {
                    UndoOperation uo = uos[i];

                    uo.ms.Position = 0;

                    // The switch uses the first operation's level for all operations, relying on
                    // an entry sharing one level.
                    switch (ul)
                    {
                        case UndoLevel.Bar:
                            Bar oldBar = Session.SessionCurrent.Doc.GetBar(uo.loc);
                            Voice vP = oldBar.parentVoice;
                            oldBar.Dispose();
                            // Post-serialisation work is deferred here and run once below, after
                            // every restored item has been inserted.
                            Bar bar = SModel.Deserialise_NoPostSerProcedure<Bar>(uo.ms, Session.SessionCurrent.Serialiser);
                            // Each bar list's earlier suppression flag is saved, then events are
                            // suppressed during the swap.
                            bool wasSuppressed = vP.Bars.EventSuppressed;
                            vP.Bars.SuppressEvents(true);
                            barList[i] = new KeyValuePair<ObservableCollection2<Bar>, bool>(vP.Bars, wasSuppressed);
                            // The bar is put back at the old bar's own number, read after that bar
                            // was disposed.
                            vP.Bars[oldBar.BarNumber] = bar;
                            applyPostSerMethods.Add(bar);
                            break;
                        case UndoLevel.Voice:
                            Voice origVoice = Session.SessionCurrent.Doc.GetVoice(uo.loc);
                            Musician_Silverlight vPmuso = origVoice.ParentMuso;
                            // The voice is deleted, then the restored one is inserted at the saved
                            // index, and an open musician editor is notified.
                            VoiceEditorControl2.DeleteVoiceManually_Unsafe(origVoice, null,mc);
                            Voice voice = SModel.Deserialise_NoPostSerProcedure<Voice>(uo.ms, Session.SessionCurrent.Serialiser);
                            vPmuso.Music.Insert(uo.loc.VoiceIndex, voice);
                            MusicianEditor mE = mc.GetMusoEditor(vPmuso);
                            if (mE != null) { mE.NotifyVoicesChanged(); }
                            applyPostSerMethods.Add(voice);
                            break;
                        case UndoLevel.Musician:
                            Musician_Silverlight musician = Session.SessionCurrent.Doc.GetMusician(uo.loc);
                            Document_Silverlight doc = Session.SessionCurrent.Doc;
                            MusicianEditor.DeleteMusician_Unsafe(mc, musician);
                            Musician_Silverlight muso = SModel.Deserialise_NoPostSerProcedure<Musician_Silverlight>(uo.ms, Session.SessionCurrent.Serialiser);
                            mc.Ser_InsertMusician_US(muso, uo.loc.MusicianNumber);
                            applyPostSerMethods.Add(muso);
                            break;
                        case UndoLevel.Section:
                            Document_Silverlight d = Session.SessionCurrent.Doc;
                            Section section = d.GetSection(uo.loc);
                            // The section is removed and the restored one is inserted at the saved
                            // index, then made the loaded section.
                            d.RemoveSection(section,true);
                            Section newSect = SModel.Deserialise_NoPostSerProcedure<Section>(uo.ms, Session.SessionCurrent.Serialiser);
                            d.Sections.Insert(uo.loc.SectionIndex, newSect);
                            mc.SetSection_Unsafe(newSect);
                            applyPostSerMethods.Add(newSect);
                            break;
                        default:
                            break;
                    }
                }

                // Runs once for all restored locations at this level, after every item is in
                // place.
                Session.SessionCurrent.Serialiser.ExecutePostSerialisationMethods(Session.SessionCurrent.Doc, uos.Select(a => a.loc), ul);

                // Flags are restored in reverse order, so a list saved more than once ends with
                // its first value. For example, two bars in one voice save false and then true;
                // restoring true and then false leaves events on.
                for (int i = barList.Length - 1; i >= 0; i--) { barList[i].Key.SuppressEvents(barList[i].Value); }

                // OL update
                for (int i = 0; i < uos.Length; i++)
                {
                    UndoOperation uo = uos[i];
                    // The cache is refreshed to the restored content, so later recordings and bar
                    // comparisons use it.
                    UpdateUndoStates(uo.level, uo.loc);
                }
                Session.SessionCurrent.Serialiser.ChangesMadeSinceLastSave = true;

                Session.SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(key_SAFE_Undo);
            }
            // Disposed on every path. The stacks keep only deep clones, so the popped entry is not
            // used again.
            foreach (UndoOperation uo in uos) { uo.Dispose(); }
        }

        /// <summary>
        /// Raises the event with null sender and args whenever the stacks or the recording's
        /// contents change.
        /// </summary>
        private static void NotifyUndoListChanged() { if (UndoOrRedoListChanged != null)UndoOrRedoListChanged(null, null); }

        /// <summary>
        /// Clears all history and the unsaved flag when a document is unloaded, except during an
        /// undo or redo, which may swap documents itself.
        /// </summary>
        internal static void NotifyDocUnloaded()
        {
            if (UndoOrRedoInProgress) { return; }
            DisposeItems();
            Session.SessionCurrent.Serialiser.ChangesMadeSinceLastSave = false;
            NotifyUndoListChanged();
        }

        /// <summary>
        /// Rebuilds the whole snapshot tree from the loaded document. This must happen before any
        /// recording, since every lookup walks this tree.
        /// </summary>
        internal static void NotifyDocLoaded() { UpdateUndoStates(UndoLevel.Document, default(LocationDoc_Doc)); NotifyUndoListChanged(); }

        /// <summary>
        /// Clearing the buffers is left to CircularBuffer. The cache tree is disposed but the
        /// reference is kept, and the next Document-level update disposes it again before replacing
        /// it.
        /// </summary>
        public static void DisposeItems() { UndoRollbacks.Clear(); RedoRollbacks.Clear(); if (undo_CachedStates != null) { undo_CachedStates.Dispose(); } }
    }
}
