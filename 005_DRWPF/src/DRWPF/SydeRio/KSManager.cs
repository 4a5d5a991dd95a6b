using System;
using System.Linq;
using System.Collections.Generic;
using ProtoBuf;

namespace DRWPF.SydeRio
{
    // This class manages which key signatures are at which beat in the bar.
    [ProtoContract]
    public class KSManager
    {
        public bool suppressListening_Clefs = false;
        public bool ParentCurrReplacingFirstKSOfVoice = false;

        // This sorted dictionary holds one entry for each point in time (beat in bar) where there is a *change* in key signature.
        // In other words, when there is a key signature, the beat in bar being analysed can map to the type of key signature present.
        // Can never be allowed to be empty.
        private readonly SortedDictionary<float, KeySigType> map = new SortedDictionary<float, KeySigType>(Comparers.BeatComparer);

        // This is the same but for clefs
        private readonly SortedDictionary<float, Mark> map_Clef = new SortedDictionary<float, Mark>(Comparers.BeatComparer);
        
        // For some reason, sometimes have various dodgy Marks in the bar. Keep the KSs out here for easy access to avoid testing every Mark
        private readonly SortedDictionary<float, KeySignature> map_KS_All = new SortedDictionary<float, KeySignature>(Comparers.BeatComparer);

        private Bar _b;
        public Bar b { get { return _b; }}

        [ProtoMember(1)]
        public SortedDictionary<float, KeySigType> Ser_Map // used by Protobuffer to serialise 'map' because
        {
            // the comparer doesn't have an empty constructor
            get { return map; }
            // Protobuf fills this through the getter, so the setter merges into the existing map
            // rather than replacing it, keeping the beat comparer; entries whose beat is already a
            // key would throw.
            set { foreach (var a in value) { map.Add(a.Key, a.Value); } }
        }

        public Bar Ser_b
        {
            set { _b = value; }
        }

        public KSManager()
        { // called by Protobuffer
        }

        public KSManager(Bar parB) // called by Bar.InsertManager() when a new bar is created
        {
            _b = parB;
        }

        public bool suppressListening = true;

        internal void PostDeser(SerialisationContext context)
        {
            if (context == SerialisationContext.CopyPaste)
            {
                // A pasted bar's serialised map describes its old position, so it is rebuilt from
                // the bar's own key signatures via Setup; any other deserialisation keeps the
                // stored map and only re-enables listening.
                map.Clear(); Setup();
            }
            else suppressListening = false;
            
            // The clef and all-key-signature maps are not serialised, so they are rebuilt from the
            // bar's marks on every deserialisation; two clefs or two key signatures at one beat
            // would make Add throw.
            b.MyMarks.Marks.Where(a => a.Marktype.IsClef()).ToArray().ForEach(a =>
            {
                map_Clef.Add(a.beat, a);
            });

            b.MyMarks.Marks.OfType<KeySignature>().ForEach(a =>
            {
                map_KS_All.Add(a.beat, a);
            });
        }

        public void Setup() // is not invoked with 'insert score' or load - only 'paste' or 'no KSs'
        { // always one entry in the list - that's all there needs to be unless there are changes

            KeySignature[] s = b.MyMarks.Marks.OfType<KeySignature>().ToArray();

            // If there are no KSs at bar 0 we put a C KS there
            if (b.BarNumber == 0 && !s.Any(a => a.beat.BeatEquals(0.2f)))
            {
                // Bar 0 must always start with a key, because GetKSType falls back to the previous
                // bar when no entry applies and bar 0 has no previous bar.
                b.AddKSAndRetainPitches(new KeySignature(0.2f, KeySigType.Cmaj0B0H, b.GetSession()), b.GetParentDocument().S.retainPitches_AlsoMoveRests, false);
                map.Add(0.2f, KeySigType.Cmaj0B0H);

                if (b.NextBar != null)
                {
                    b.NextBar.KeySigManager.NotifyPrevBarLastEntryChanged(KeySigType.Cmaj0B0H, KeySigType.Cmaj0B0H, false);
                }
            }

            suppressListening = false;

            for (int k = 0; k < s.Length; k++)
            {
                // The first key signature of bar 0 goes straight into the map with listening
                // suppressed, so no change is relayed; AddKSEntry would otherwise compare it
                // against a previous bar that does not exist.
                if (k == 0 && b.BarNumber == 0)
                {
                    suppressListening = true; // means that the notification doesn't stretch back to the prev bar - shouldn't be any changes if this bar is blank
                    map.Add(s[k].beat, s[k].KSType);
                    suppressListening = false;
                }
                else AddKSEntry(s[k]);
            }

            if (b.PrevBar != null)
            {
                // A clef sitting just before the end of the previous bar may generate a key
                // signature that depends on this bar, so it is regenerated once this bar exists.
                var k = b.PrevBar.MyMarks.Marks.LastOrDefault(a => a.Marktype.IsClef() && a.beat.BeatEquals(b.PrevBar.TimeSig.EndOfBar - 0.0011000001f));
                if (k != null) k.Clef_GenerateKS();
            }

            // These following lines serve to notify the next bar of any KS changes because those KS changes refer to what was at the end of this
            // bar. This needs to be done here because otherwise the next bar's manager would have made previous decisions about which KSs
            // it needs to maintain based on the end point of this bar so might make wrong decisions about whether or not to delete prev bar ks entries.
            KeySigType? newPrevBarKSTypeIfChanged;
            // Both branches take the key in force at the end of the bar before this bar's
            // successor and tell the successor, whose map was built against that end key and may
            // hold entries that are now redundant or stale.
            if (b.PrevBar == null) // we can't have changed the star bar's ks by instantiating a new bar
            {
                if (b.NextBar == null) newPrevBarKSTypeIfChanged = null;
                else newPrevBarKSTypeIfChanged = GetKSType(float.PositiveInfinity);
            }
            else if (b.parentVoice.Bars[0].KeySigManager.map.Any())
            { // Covers case of SetupBeatToLocationMap already performed or entering a new bar.
                // also covers pasting, nothing, into the start bar of the voice (no KS there).
                newPrevBarKSTypeIfChanged = b.PrevBar.KeySigManager.GetKSType(float.PositiveInfinity);
            }
            else newPrevBarKSTypeIfChanged = null;

            if (newPrevBarKSTypeIfChanged != null && b.NextBar != null)
            {
                b.NextBar.KeySigManager.NotifyPrevBarLastEntryChanged(newPrevBarKSTypeIfChanged.Value, GetKSType(float.PositiveInfinity), false);
            }
            // End of notification
        }

        public KeySigType GetKSType_BeforeBeat(float timing) // used for removing of key sigs - have to see if it matches what's before it
        {
            if (map.Keys.Any(a => a.BeatSmallerThan(timing)))
            {
                // Entries are sorted by beat, so Last gives the nearest entry strictly before the
                // timing.
                return map.Last(a1 => a1.Key.BeatSmallerThan(timing)).Value;
            }
            // With no earlier entry this falls back to the previous bar's end key; for the first
            // bar PrevBar is null, so callers must rely on bar 0 always holding an entry.
            return b.PrevBar.KeySigManager.GetKSType_BeforeBeat(float.PositiveInfinity);
        }

        public KeySigType GetKSType(float timing)
        {
            var r = map.Keys.Where(a => a.BeatSmallerThanOrEqual(timing));

            if (r.Any()) // this bar has at least one key sig change, see if the correct one is in the dictionary
            {
                // The largest key at or before the timing is the change in force at that beat,
                // e.g. entries at 0.2 and 3 with timing 2.5 give the 0.2 entry.
                float v = r.Max(); // closest one is the one we want
                var p = map[v];
                return p;
            }
            return b.PrevBar.KeySigManager.GetKSType(float.PositiveInfinity); // if there are no entries, use the previous bar's end bar ks
        }

        public void GetNextKSChange(float afterBeatExclusive, out int barNo, out float beatNo) // returns bar and beat no of next change
        {
            // See if it's in this bar first. If not, ask the next bar's method.
            if (map.Keys.Any(a => a.BeatLargerThan(afterBeatExclusive)))
            {
                barNo = b.BarNumber;
                // Recursion into later bars passes -1 so that a change at any beat of the next bar
                // is found.
                beatNo = map.Keys.First(a => a.BeatLargerThan(afterBeatExclusive));
            }
            else
            {
                if (b.NextBar == null)
                {
                    // Positive infinity with the current bar number means no later change exists
                    // in the voice.
                    barNo = b.BarNumber; beatNo = float.PositiveInfinity; // preposterous beat number, triggers end of bar actions
                }
                else b.NextBar.KeySigManager.GetNextKSChange(-1, out barNo, out beatNo);
            }
        }

        public float GetNextKSChange_ThisBarOnly(float afterBeatExclusive)
        {
            var rr = map.Keys.FirstOrDefault(a => a.BeatLargerThan(afterBeatExclusive));
            // FirstOrDefault returns 0 when nothing is found, so 0 is mapped to -1 as the
            // not-found value; a real entry at beat 0 would also give -1.
            if (rr.BeatEquals(0f)) return -1;
            return rr;
        }

        public bool KeySigChangeAt(float beat)
        {
            return map.ContainsKey(beat);
        }

        private void AddKSEntry(KeySignature ks)
        {
            // Only a change is recorded; a key signature repeating the key already in force adds
            // no entry, keeping one entry per change.
            if (GetKSType(ks.beat) != ks.KSType) map.Add(ks.beat, ks.KSType);
        }

        public void NotifyKSAdded(KeySignature ks)
        {
            map_KS_All.Add(ks.beat, ks);
            // Stub objects are still recorded in map_KS_All but do not affect the change map.
            if (ks.IsStubObject) return;

            if (!suppressListening)
            {
                // Listening is switched off while this bar edits its own marks, so the key
                // signature updates it causes do not re-enter this handler.
                suppressListening = true;
                // I now have to work out whether the value at this KS already match!
                if (ks.beat.BeatSmallerThanOrEqual(1f) && b.PrevBar == null)
                {
                    map.Add(ks.beat, ks.KSType);
                    ChangeKSAtBeat(ks.beat, KeySigType.Cmaj0B0H, ks.KSType, false);
                }
                else
                {
                    var j = GetKSType(ks.beat); // this and the next few lines are to prevent adding already present ks's
                    if (j != ks.KSType)
                    {
                        // If the new key matches what precedes this beat, the beat is no longer a
                        // change and its entry is dropped.
                        if (GetKSType_BeforeBeat(ks.beat) == ks.KSType) // so this is returning the same as before
                        {
                            map.Remove(ks.beat);
                        }
                        else if (map.ContainsKey(ks.beat)) // replace the ks at the dictionary key of the new ks
                        {
                            map[ks.beat] = ks.KSType;
                        }
                        else map.Add(ks.beat, ks.KSType);

                        // The change is relayed from the key previously in force here, so
                        // following key signatures and bars that matched it are updated too.
                        ChangeKSAtBeat(ks.beat, j, ks.KSType, false);
                        // this has now changed the entry for the previous bar to the new ks, in case the previous bar has to change to that similarly so avoid getting confused that it needs to delete itself later
                    }

                    // A change at the start of the bar can alter the previous bar's right barline,
                    // so that bar is asked to recompute it.
                    if (ks.beat.BeatSmallerThanOrEqual(1f))
                    {
                        if (map.ContainsKey(ks.beat))
                        {
                            if (b.PrevBar != null)
                            {
                                b.PrevBar.SetRightBarlineBasedOnKS_Request(); // replaces DoBarlines in certain situations.
                            }
                        }
                    }
                }
                suppressListening = false;
            }
        }

        public void NotifyKSRemoved(KeySignature ks)
        {
            map_KS_All.Remove(ks.beat);
            if (ks.IsStubObject) return;

            if (!suppressListening) // however notifying the next bar as dependant on it is very much required
            {
                // This must be read before the entry is removed, since it is the key being
                // withdrawn.
                var old = GetKSType(ks.beat); // original value in use by notes in this bar before ks added

                bool restoreValue_sL;
                if (ParentCurrReplacingFirstKSOfVoice == true)
                { // this deletion is to be a bare deletion, it's a clef conversion into a KS at beat 0
                    map.Remove(ks.beat);
                    restoreValue_sL = suppressListening;
                    suppressListening = true; map.Remove(ks.beat);
                    // A clef at the start of the voice replaces this key signature, so the relay
                    // goes to C major, the start-of-bar default, not to the key before it.
                    ChangeKSAtBeat(ks.beat, old, KeySigType.Cmaj0B0H, true);// note that it's changing to the dummy KS at bar start, not the 'old' key in force.
                    suppressListening = restoreValue_sL;
                }
                else
                {  // this is one we want removed with the side effect of changing rests, because it was done by setting the clef combo and removing this KS.
                    var beforeOld = (b.PrevBar == null && !map.Keys.Any(a => a.BeatSmallerThan(ks.beat))) ? KeySigType.Cmaj0B0H : GetKSType_BeforeBeat(ks.beat);

                    // A key signature removed by its clef is not unmapped here; the clef
                    // regenerates one of the right type, or none, which comes back through
                    // NotifyKSAdded.
                    if (ks.selfDestructed) // I need to notify the clef combo that its child KS has gone - so it can regenerate another one of the right type (or none at all if a clef is not compatible).
                    {
                        Mark r;
                        if (ks.beat.BeatSmallerThanOrEqual(1f))
                        {
                            // Any clef up to beat 1 counts as the bar-start clef, matching how
                            // start-of-bar key signatures are treated.
                            r = b.MyMarks.Marks.FirstOrDefault(a => a.beat.BeatSmallerThanOrEqual(1f) && a.Marktype.IsClef());
                        }
                        else r = b.MyMarks.Marks.FirstOrDefault(a => a.beat.BeatEquals(ks.beat) && a.Marktype.IsClef());
                        if (r != null) r.Clef_GenerateKS();
                    }
                    else
                    {
                        restoreValue_sL = suppressListening;
                        suppressListening = true;

                        map.Remove(ks.beat);
                        // Following key signatures and bars that repeated the removed key revert
                        // to the key before it.
                        ChangeKSAtBeat(ks.beat, old, beforeOld, false);
                        suppressListening = restoreValue_sL;
                    }
                }
            }
        }

        private void NotifyPrevBarLastEntryChanged(KeySigType old, KeySigType newks, bool killMatchingKSOnly)
        {
            bool restoreValue = suppressListening;
            suppressListening = true; // must stop other bars after this one being edited.
            // Beat -1 lies before every beat in the bar, so the whole bar up to its first
            // differing change is covered.
            ChangeKSAtBeat(-1f, old, newks, killMatchingKSOnly);
            suppressListening= restoreValue;
        }

        private void ChangeKSAtBeat(float timing, KeySigType old, KeySigType newks, bool killSameKSsAsOldOnly) // updates ksm with the new ks before relaying to the next bar as needed
        {
            // The relay stops at the first later entry holding a key other than the old one,
            // because from there on that entry decides the key.
            var k = map.Any(a => a.Key.BeatLargerThan(timing) && a.Value != old);
            float updateUpToInclusive;
            if (k) { var jj = map.First(a => a.Key.BeatLargerThan(timing) && a.Value != old); updateUpToInclusive = jj.Key; } else updateUpToInclusive = float.PositiveInfinity;

            foreach (var a in b.MyMarks.Marks.Where(a => a is KeySignature && a.beat.BeatLargerThan(timing) && a.beat.BeatSmallerThanOrEqual(updateUpToInclusive))
                .Select(a => a as KeySignature).ToArray())
            {
                // In kill mode only key signatures equal to the old key are disposed; otherwise
                // those equal to the old key take the new key and every one in range is refreshed.
                if (killSameKSsAsOldOnly) { if (a.KSType == old) a.DeepDispose(); }
                else { if (a.KSType == old) a.KSType = newks; a.Update(); }

                // Entries that were disposed or now match the new key are no longer changes, so
                // they leave the map.
                if (a.IsDisposed) { map.Remove(a.beat); }
                else if (a.KSType == newks) map.Remove(a.beat);
            }

            if (!killSameKSsAsOldOnly)
            {
                // Any timing up to beat 1 is treated as the bar start so clefs at the very start
                // are included.
                float timing4Clefs = (timing.BeatSmallerThanOrEqual(1f)) ? 0 : timing; // for safety
                foreach (var o in b.MyMarks.Marks.Where(a => a.Marktype.IsClef() && a.beat.BeatLargerThan(timing4Clefs) && a.beat.BeatSmallerThanOrEqual(updateUpToInclusive)).ToArray()) o.Clef_GenerateKS();
                // updateUpToInclusive is used so clefs in the following bar AFTER a KS in a middle bar terminates the notification don't cause a ks update. E.g. if I put KSs in E and F and clef changes in A,D,E,F.
                // inclusive because if there's a KS in F first in the bar and it's only been told about a change in E then we must do something about it.
            }

            // The change reaches the next bar only when no entry in this bar stopped it, so the
            // end-of-bar key really changed.
            if (!k) // don't pass the change onto the next bar if there is a change at the end
            {
                if (b.NextBar != null) b.NextBar.KeySigManager.NotifyPrevBarLastEntryChanged(old, newks, killSameKSsAsOldOnly);
            }
        }

        public void NotifyClefAddedChangedOrRemoved(Mark clef, bool removed, bool beatChanged, float oldBeat)
        {
            // The clef map is keyed by beat, so a moved or removed clef must leave under its old
            // beat before the new one is added.
            if (removed | beatChanged) map_Clef.Remove(oldBeat);
            if (!removed && !map_Clef.ContainsKey(clef.beat)) map_Clef.Add(clef.beat, clef);

            if (clef.IsStubObject) return; // important - specifically for ProtoBuf reconstituting the bar

            if (!suppressListening_Clefs)
            {
                // We have to check the clef after the changed value as that may also be changed as a result of this [MD43], and the clef before this one because
                // its KS may be overridden by this one and it may not know. Ideally, override calcs should give more warning maybe in the same way as KSs do.
                // e.g. recalcFollowingKS limits in a similar fashion?
                var r1 = b.GetNextClef(clef.beat, clef, false);
                if (r1 != null)
                {
                    // The next clef is regenerated as well, since its key signature may depend on
                    // this one.
                    r1.Clef_GenerateKS();
                }
                if (clef.ParentBar != null) clef.Clef_GenerateKS(); // must be before the KS update as a clef (or other marks) change in this bar could influence it.
                // has also been shown to be a problem when KSs change without a new clef after and a clef instance changes above them in the same bar!!

                foreach (var p in b.GetAllKS_IncludingSubsequentBars(clef.beat, clef))
                {
                    p.Update();
                }
            }
        }

        public void NotifyPrevBarAboutToBeDeleted()
        {
            // If this bar already has its own start key, deleting the previous bar cannot change
            // the key in force here.
            if (map.ContainsKey(0.2f)) return;
            if (!b.PrevBar.KeySigManager.map.Any()) return;
            b.VR.StartSafeAction_InternalOnly(); // so the prev bar is spanned to this bar for the ZMs when the flag is reinstated below.

            // The previous bar's end key is written as an explicit key at 0.2, so this bar keeps
            // the same key once the bar before it is gone.
            KeySigType newKS = b.PrevBar.KeySigManager.GetKSType(b.PrevBar.TimeSig.EndOfBar);
            bool restoreValue = suppressListening;
            suppressListening = true;

            // Updates stay suppressed while the mark is added, and the map entry is set by hand,
            // so the new key signature causes no relay during the add.
            KeySignature p = new KeySignature(0.2f, newKS, b.GetSession()) { suppressUpdates = true };
            b.AddMark(p, false);
            map.Add(0.2f, newKS);
            p.suppressUpdates = false;

            suppressListening = restoreValue;

            b.VR.EndSafeAction();
        }

        public void NotifyPrevBarDeleteComplete()
        {
            // This finds the first key change from this bar onward, possibly in a later bar;
            // positive infinity means there is none.
            GetNextKSChange(float.NegativeInfinity, out int p, out float o);
            b.VR.StartSafeAction_InternalOnly();

            if (o != float.PositiveInfinity)
            {
                (b.parentVoice.Bars[p].MyMarks.Marks.First(a => a is KeySignature && a.beat.BeatEquals(o)) as KeySignature).Update(); // only update this one, giving the others everywhere else a chance to update their internal records
                // If that change now repeats the key before it, it stops being a change and is
                // removed from the owning bar's map.
                if (b.PrevBar != null && b.parentVoice.Bars[p].KeySigManager.map[o] == GetKSType_BeforeBeat(0)) b.parentVoice.Bars[p].KeySigManager.map.Remove(o);
            }

            // now update the prevbar's clef so it can produce a new key sig at its end where it needs to.
            if (b.PrevBar != null)
            {
                // The previous bar's closing clef is regenerated so it can produce any key
                // signature now needed at its end.
                var k = b.PrevBar.MyMarks.Marks.LastOrDefault(a => a.Marktype.IsClef() && a.beat.BeatEquals(b.PrevBar.TimeSig.EndOfBar - 0.0011000001f));
                if (k != null) k.Clef_GenerateKS(); // bug fix for undeleting a bar containing a KS in a \middle bar\ and hiding of the follow starting KS at bar start not showing.
            }

            b.VR.EndSafeAction();
        }

        internal IEnumerable<KeyValuePair<float, KeySigType>> GetMap()
        {
            return map.AsEnumerable();
        }

        internal IEnumerable<KeyValuePair<float, KeySignature>> GetAllKS()
        {
            return map_KS_All.AsEnumerable();
        }

        internal Mark GetPrevClef_ThisBarOnly(float onOrBeforeBeat, MusObj mustNotMatch)
        {
            // Returns a position in the sorted map; GetClef_Sub turns a negative position into
            // null.
            var r = map_Clef.IndexOf_Last(a => a.Key.BeatSmallerThanOrEqual(onOrBeforeBeat) && a.Value != mustNotMatch);
            return GetClef_Sub(r);
        }

        private Mark GetClef_Sub(int index)
        {
            if (index < 0) return null;
            return map_Clef.ElementAt(index).Value;
        }

        internal Mark GetPrevClef_Exclusive_ThisBarOnly(float b4Beat, MusObj mustNotMatch)
        {
            var r = map_Clef.IndexOf_Last(a => a.Key.BeatSmallerThan(b4Beat) && a.Value != mustNotMatch);
            return GetClef_Sub(r);
        }

        internal Mark GetLastClef_ThisBarOnly(MusObj mustNotMatch)
        {
            return map_Clef.Values.LastOrDefault(a => a != mustNotMatch);
        }

        internal Mark GetNextClef_ThisBarOnly(float afterBeat, MusObj mustNotMatch)
        {
            var r = map_Clef.IndexOf(a => a.Key.BeatLargerThan(afterBeat) && a.Value != mustNotMatch);
            return GetClef_Sub(r);
        }

        internal Mark GetNextClef_ThisBarOnly(float afterBeat, MarkType mustNotMatch)
        {
            var r = map_Clef.IndexOf(a => a.Key.BeatLargerThan(afterBeat) && a.Value.Marktype != mustNotMatch);
            return GetClef_Sub(r);
        }


        internal KeySignature GetPrevKS_ThisBarOnly(float onOrBeforeBeat, MusObj mustNotMatch)
        {
            var r = map_KS_All.IndexOf_Last(a => a.Key.BeatSmallerThanOrEqual(onOrBeforeBeat) && a.Value != mustNotMatch);
            return GetKS_Sub(r);
        }

        internal KeySignature GetPrevKS_Exclusive_ThisBarOnly(float b4, MusObj mustNotMatch)
        {
            var r = map_KS_All.IndexOf_Last(a => a.Key.BeatSmallerThan(b4) && a.Value != mustNotMatch);
            return GetKS_Sub(r);
        }

        internal KeySignature GetLastKS_ThisBarOnly(MusObj mustNotMatch)
        {
            return map_KS_All.Values.LastOrDefault(a => a != mustNotMatch);
        }

        private KeySignature GetKS_Sub(int index)
        {
            if (index < 0) return null;
            return map_KS_All.ElementAt(index).Value;
        }
    }
}
