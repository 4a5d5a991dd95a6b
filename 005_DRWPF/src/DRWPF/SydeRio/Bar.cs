using DRWPF.ControlLibrary;
using ProtoBuf;
using ST.DRShared;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace DRWPF.SydeRio
{
	/// <summary>
	/// <para>
	/// Conceptually, Bars are a storage places for notes; they also allow for conversions between small-grid and external units.
	/// </para>
	/// <para>
	/// WARNING: MAXIMUMNOTE LENGTH. A note cannot be longer than its bar. It will need to be broken up.
	/// </para>
	/// <para>
	/// WARNING: A bar <b>MUST BE</b> complete. That is, the notes in it must be enough to fill the bar. The user is given
	/// visual notification if a bar is not complete.
	/// </para>
	/// <para>
	/// NOTE: Voice.RemoveBar is a Level 2 version, it requires <b>bars</b> to be complete at the time they are removed, and
	/// does not supply rests after removal to return a bar to a complete state. Level 2 ops are vulnrable to not complying with
	/// these requirements. If this version should be used, remember that it <b>does not</b> manage those requirements 
	/// (see Voice.RemoveBar to see what it also does).
	/// </para>
	/// </summary>
	[ProtoContract]
    public partial class Bar : SafeActionObjectDud, IDisposable, IProtoSerialisable_HeirachialPostMod, IDocumentComponent, IBubbleGetParent, IComparable<Bar>
	{

        #region Vars/Props
        private Bar _nextBar;
        protected Bar _prevBar;
        private List_NoteType _MyNotes;
        private List_MarkType _MyMarks;

        /// <summary>
		/// The next bar LATER in the score (reading left to right, increasing row no, increasing page no) (if it exists, else Null)
		/// </summary>
		public Bar NextBar
		{
			get
			{
				return _nextBar;
			}
		}

		[ProtoMember(2)]
		public int Ser_BarNumber
		{
			get
			{
				return _barNumber;
			}
			set
			{
				_barNumber = value;
			}
		}

		[ProtoMember(3)]
		public int Ser_BarNoPrintable
		{
			get
			{
				return barNoPrintable;
			}
			set
			{
				barNoPrintable = value;
			}
		}

		[ProtoMember(4)]
		public TimeSignature Ser_TimeSig
		{
			get
			{
				return _TimeSig;
			}
			set
			{
				_TimeSig = value;
			}
		}

		[ProtoMember(6)]
		public bool Ser_HideModeOn_settable
		{
			get
			{
				return _hideModeOn_settable;
			}
			set
			{
				_hideModeOn_settable = value;
			}
		}

		[ProtoMember(7)]
		public bool Ser_HideModeOn_Repeat2BarsMark
		{
			get
			{
				return _hideModeOn_Repeat2BarsMark;
			}
			set
			{
				_hideModeOn_Repeat2BarsMark = value;
			}
		}

		[ProtoMember(9)]
		public bool Ser_RowEndAllowed_Repeat2BarsMark
		{
			get
			{
				return rowEndAllowed_Repeat2BarsMark;
			}
			set
			{
				rowEndAllowed_Repeat2BarsMark = value;
			}
		}

        [ProtoMember(11)]
		public KSManager Ser_KeySigManager
		{
			get
			{
				return _keySigManager;
			}
			set
			{
				_keySigManager = value;
			}
		}

        [ProtoMember(12, OverwriteList = true)]
		public SerialiserHelper_MarkList Ser_AOIDependents_Mark
		{
			get
			{
				SerialiserHelper_MarkList a = new SerialiserHelper_MarkList();
				// The getter builds a fresh helper on every read. A null mark list is read under
				// the "other" context, so the session is only queried when there are marks to
				// write.
				a.PrepareForReading(this.MyMarks, this.BarNumber, (MyMarks == null) ? SerialisationContext.other : this.GetSession().Serialiser.Context);
				return a;
			}
			set
			{
				SerialiserHelper_MarkList a = value;
				// Deserialisation replaces the list outright, so marks held before the read are
				// dropped rather than merged.
				this._MyMarks = new List_MarkType();
				a.FinishWriting(this.MyMarks);
				
			}
		}

        [ProtoMember(13, OverwriteList = true)]
		public SerialiserHelper_NoteList Ser_AOIDependents_Note
		{
			get
			{
				SerialiserHelper_NoteList a = new SerialiserHelper_NoteList();
				// As with marks, a null note list avoids the session lookup and is read under the
				// "other" context.
				a.PrepareForReading(this.MyNotes, (MyNotes == null) ? SerialisationContext.other : this.GetSession().Serialiser.Context);
				return a;
			}
			set
			{
				SerialiserHelper_NoteList a = value;
				// The note list is replaced, not appended to, before the helper fills it.
				this._MyNotes = new List_NoteType();
				a.FinishWriting(this.MyNotes);
			}
		}

        int[] IProtoSerialisable_HeirachialPostMod.ExecuteOnPassNo
		{
			get
			{
				// Post-deserialisation runs only on passes 0 and 2. Pass 0 must finish for every
				// bar before pass 2 relies on what it built.
				return new int[]
				{
					0,
					2
				};
			}
		}

        void IProtoSerialisable_HeirachialPostMod.PostDeserialisation_TopDown(int pass, UndoLevel level, SerialisationContext context)
		{
			// Pass 0 restores back-references (visual rep, key-signature manager, each object's
			// parent bar) and rebuilds the position calculator, none of which are serialised here.
			if (pass == 0 && level >= UndoLevel.NonAOIPostmodification)
			{
				this.VR.b = this;
				this.KeySigManager.Ser_b = this;
                this.KeySigManager.PostDeser(context);
				foreach (MusObj_MarkType m in this.MyMarks)
                {
					this.PostMusObjDeserialised_1(m);
				}
				this.RowEndAllowed = !this.MyMarks.Marks.Any(a => a.Marktype == MarkType.DoNotDropLine);
				foreach (MusObj_NoteType n in this.MyNotes)
                {
					this.PostMusObjDeserialised_1(n);
				}
				// The position calculator is recreated from the restored bar number and time
				// signature. It must exist before pass 2 attaches the visual rep to it.
				this._posX = new XPosCalculator2(this.BarNumber, this.TimeSig, null, this.GetSection());
                this.RefreshStemDirectionMap();
				return;
			}
			if (pass == 2 && level >= UndoLevel.NonAOIPostmodification)
			{
				// This runs in pass 2 because PosX is only rebuilt in pass 0.
				this.VR.AttachToPosXCalc(this.PosX);
			}
		}

        public void PostMusObjDeserialised_1(MusObj m)
		{
			m.Ser_ParentBar = this;
		}

        IEnumerable<IProtoSerialisable_HeirachialPostMod> IProtoSerialisable_HeirachialPostMod.GetChildren()
		{
			IEnumerable<IProtoSerialisable_HeirachialPostMod> children = new IProtoSerialisable_HeirachialPostMod[]
			{
				this.VR
			};
			// Children are visited as the visual rep, then notes, then marks, so their own
			// post-deserialisation steps run in that order.
			return children.Concat(from a in this.MyNotes
			select a).Concat(this.MyMarks.Cast<IProtoSerialisable_HeirachialPostMod>());
		}

        private readonly List<float> record_RefreshDots = new List<float>();
		private readonly List<KeyValuePair<SafeActionTasks, object>> SafeActionToDos = new List<KeyValuePair<SafeActionTasks, object>>();
		private Location_Doc _location = new Location_Doc(1, 0, 0);
		private bool rowEndAllowed_Repeat2BarsMark = true;
		private bool rowEndAllowed_Settable = true;

        public readonly SuppressionStateHolder SuppressAccidentalRefresh = new SuppressionStateHolder(false);
        [ProtoMember(15)]
		public BarVisualRep VR;

        /// <summary>
		/// The previous bar EARLIER in the score (reading left to right, increasing row no, increasing page no) (if it exists, else Null)
		/// </summary>
		public Bar PrevBar
		{
			get
			{
				return this._prevBar;
			}
		}

		public List_NoteType MyNotes
		{
			get
			{
				return this._MyNotes;
			}
			private set
			{
				this._MyNotes = value;
			}
		}

		public List_MarkType MyMarks
		{
			get
			{
				return this._MyMarks;
			}
			private set
			{
				this._MyMarks = value;
			}
		}

		public int BarNumber
		{
			get
			{
				return this._barNumber;
			}
		}

		/// <summary>
		/// Barnumber as printed in the output staff.
		/// </summary>
		internal int barNoPrintable;
        private int _barNumber;

		public TimeSignature TimeSig
		{
			get
			{
				return this._TimeSig;
			}
		}
		public byte numberOfNoteGroupsInBar
		{
			get
			{
				// This reads the time signature directly, so it throws if no time signature is set
				// (for example, on a bar made with the parameterless constructor).
				return this.TimeSig.noNoteGroups;
			}
		}
        private TimeSignature _TimeSig;

		public XPosCalculator2 PosX
		{
			get
			{
				return this._posX;
			}
		}
        private XPosCalculator2 _posX;
        internal Location_Doc Location
		{
			get
			{
				return this._location;
			}
		}

		public int PageNo
		{
			get
			{
				return this.Location.PageNo;
			}
		}

		public int RowNo
		{
			get
			{
				return this.Location.RowNo;
			}
		}

		public int SubRowNo
		{
			get
			{
				return this.Location.SubRow;
			}
		}
        public bool EndStubCreated
		{
			get
			{
				return this._endStubCreated;
			}
		}

		public bool StartStubCreated
		{
			get
			{
				return this._startStubCreated;
			}
		}

		internal bool suppressXValChangedEvents
		{
			get
			{
				return this.PosX.SuppressRecalcEvents;
			}
			set
			{
				this.PosX.SuppressRecalcEvents = value;
			}
		}
        private SortedDictionary<TupletType, StemDirection> stemDirectionMap;

        /// <summary>
		/// Set to true when the self-generated end-bar mark has been created, incase two are created.
		/// </summary>
		private bool _endStubCreated;

		/// <summary>
		/// Set to true when the self-generated start-bar mark has been created, incase two are created.
		/// </summary>
		private bool _startStubCreated;
        #region RowFormatting
        /// <summary>
		/// When hide mode is on (set after break to stop notes from appearing), then this value is true.
		/// </summary>
		public bool HideModeOn_settable
		{
			get
			{
				return (this._hideModeOn_settable);
			}
		}
		private bool _hideModeOn_settable = false;

		/// <summary>
		/// When hide mode is on by a repeat2barsmark, then this value is true.
		/// </summary>
		public bool HideModeOn_Repeat2BarsMark
		{
			get
			{
				return (this._hideModeOn_Repeat2BarsMark);
			}
		}
        private bool _hideModeOn_Repeat2BarsMark = false;

        /// <summary>
		/// When hide mode is on (set after break to stop notes from appearing), then this value is true.
		/// </summary>
		public bool HideModeOn
		{
			get
			{
				// Notes are hidden if either the settable flag or the repeat-two-bars flag is on.
				return (this.HideModeOn_settable || this.HideModeOn_Repeat2BarsMark);
			}
		}
        
        internal bool RowEndAllowed
		{
			get
			{
				// A repeat-two-bars mark forbids a row end regardless of the settable flag. The
				// setter below only changes the settable half.
				return (this.rowEndAllowed_Settable && this.rowEndAllowed_Repeat2BarsMark);
			}
			set
			{
				this.rowEndAllowed_Settable = value;
			}
		}
        #endregion
        public Voice parentVoice;

        public bool IsDisposed { get; private set; }
        public bool IsDisposed_Prep { get; private set; }
		#endregion
		#region Constructors
		/// <summary>
		/// Not safe to access: shouldve been serialised off instead.
		/// </summary>
		public Bar()
		{
		}

		public Bar(Bar baseOn, Voice parentV)
		{
			this.Bar_Common(baseOn.BarNumber, baseOn.TimeSig, parentV);
		}

		public Bar(int barNo, TimeSignature myTS, Voice parentV)
		{
			this.Bar_Common(barNo, myTS, parentV);
		}

		private void Bar_Common(int barNo, TimeSignature myTS, Voice parentV)
		{
			this.parentVoice = parentV;
			this.MyNotes = new List_NoteType();
			this.MyMarks = new List_MarkType();
			// The bar number and time signature are set before the location and key-signature
			// manager, which are created last and from this bar.
			this.SetBarNo(barNo, true);
			this.SetTimeSig_Step1(myTS);
            Location_Doc DefaultLocation = default(Location_Doc);
            this.SetRow(DefaultLocation, false);
            this._keySigManager = new KSManager(this);
        }

        /// <summary>
        /// The keyholding mechanism in the bar.
        /// </summary>
        public KSManager KeySigManager
		{
			get
			{
				return this._keySigManager;
			}
		}
        private KSManager _keySigManager;

		#endregion
		#region Add/Remove

		#region AddMusObj
		internal bool AddMusObj(MusObj addMe, bool splitNotesIfMarkIsSplittingType)
		{
			switch (addMe.Type)
			{
				case MusObj.MusObjType.Note:
				case MusObj.MusObjType.Rest:
				case MusObj.MusObjType.Stem:
				case MusObj.MusObjType.Tail:
				case MusObj.MusObjType.GraceNote:
					return this.AddNote_Unsafe(addMe as MusObj_NoteType);
				case MusObj.MusObjType.Mark:
					return this.AddMark(addMe as Mark, splitNotesIfMarkIsSplittingType);
				case MusObj.MusObjType.Text:
					return this.AddTextMark(addMe as TextMark);
			}
			// Only note-type, mark and text objects can be added; any other type throws.
			throw new NotSupportedException("MusObjType type not supported in this version");
		}
		#endregion

		public bool AddRests(List<Rest> rest2Add)
		{
			return this.AddRests(rest2Add.ToArray());
		}

		public bool AddRests(Rest[] note2Add)
		{
			bool retVal = true;
			foreach (Rest aRest in note2Add)
			{
				if (!this.AddNote_Unsafe(aRest))
				{
					retVal = false;
				}
			}
			return retVal;
		}

		internal void AddNote(Bar copyAllNoteTypesFrom, bool safeAdd)
		{
			// Count-1->0 (backwards), because note.Remove ...->[has] the side effect of ...
			for (int n = copyAllNoteTypesFrom.MyNotes.Count - 1; n >= 0; n--)
			{
				this.AddNote(copyAllNoteTypesFrom.MyNotes[n], safeAdd);
			}
		}

		/// <summary>
		/// O(1) except string resource manager can be slow.
		/// ; also there is a lot of rule code appended (which is O(0) or O(1))
		/// Excludes *own* notify code.
		/// </summary>
		public bool AddNote_Unsafe(MusObj_NoteType note2Add)
		{
			// Unsafe means no overlap check, rest replacement or length correction; the note is
			// stored as given.
			return this.AddNote(note2Add, false);
		}

		/// <summary>
		/// O(1) 
		/// except: 
		///  - string resource manager can be slow; 
		///  - log actions/etc.
		/// ; also there is extra rule code appended (which is O(0) or O(1))
		/// Excludes *own* notify code.
		/// </summary>
		public bool AddNote(MusObj_NoteType note2Add, bool safeAdd)
		{
			return this.AddNote<object>(note2Add, safeAdd, true, null);
		}

		/// <summary>
		/// O(1) 
		/// except: 
		///  - string resource manager can be slow; 
		///  - log actions/etc.;
		///  - SimplifyAutoRests, if enabled, which is likely O(n)
		/// ; also there is extra rule code appended (which is O(0) or O(1))
		/// Excludes *own* notify code.
		/// </summary>
		public bool AddNote<T>(MusObj_NoteType note2Add, bool safeAdd, bool simplifyAutoRests, T extraNotifyInfo)
		{
			bool retVal = false;
			bool legalAdd = true;
			if (safeAdd)
			{
				// Don't allow adding notehead/rest on rests that are autogenerated
				// (because when these are coloured they are taken to be autorests)
				if (note2Add is Rest && this.MyNotes.Notes.Any((note) => note.RegionOverlaps(note2Add)))
				{
					legalAdd = false;
				}

				// For a new note, destroy existing AOI dependants (that are not notes) ...
				// Find all marks dependent on this beat, and remove them
				// (only its ledger lines and dots, which the add remakes: a tuplet change re-adds its notes, marks and all)
                
				foreach (Mark a in (note2Add.AOIDeps_Marks.Where((cmpMe) => (cmpMe.Marktype == MarkType.LedgerLine || cmpMe.Marktype == MarkType.DotFollowing)).ToArray()))
				{
					a.DeepDispose();
				}
			}
			if (legalAdd)
			{
                if (note2Add is Rest)
				{
					if (note2Add.line != parentVoice.DefaultLine_Rests)
                    {
                        // A rest is moved to the voice's default rest line only when it has no
                        // visual rep yet. A rest that is already drawn keeps its line.
                        if (note2Add.VR == null)
                        {
                            note2Add.SetLine(parentVoice.DefaultLine_Rests, true, false, UpdateType.Stealth);
                        }
					}
                    // Rests always take the stem direction mapped for their beat, whatever they
                    // carried before.
                    note2Add.SetStemDir(this.GetStemDirection(note2Add.beat));
				}
				if (this.HideModeOn)
				{
					// In hide mode, a new note is flagged not to draw with the page-start reason,
					// silently.
					note2Add.SetDontDraw_SingleFlag(DontDraw_Reasons.PageStart, true, false, UpdateType.Stealth);
				}
				this.MyNotes.Add(note2Add);
				note2Add.SetParentBar(this);

                if (safeAdd)
				{
					if (note2Add is Notehead || note2Add is Rest)
					{
						// Tail generation is held off while rests are removed and lengths are
						// changed, then restored to its previous value below.
						bool supVal = this.VR.SuppressTailGeneration;
						this.VR.SuppressTailGeneration = true;

						// Delete rests on this beat
						Rest[] restsOnSameBeat = this.MyNotes.Rests.Where(
					    (aNote) => ((note2Add != aNote) && (aNote.beat == note2Add.beat))).ToArray();

						foreach (Rest aRestOnSameBeat in restsOnSameBeat)
						{
							// Delete!
							this.RemoveItem(aRestOnSameBeat, true);
						}

						// Get beat durations working again ...
						// Get length of note
						TupletType tplt = this.GetTupletAtMusobj(note2Add);
						// The new note is cut so it does not run past the next beat or its
						// tuplet's end. Any surplus time becomes rests.
						this.EnsureSafeNoteLength(new[] { note2Add }, tplt);
						// Note: sometimes this also has notes that are after tuplets; BUT THE BEAT doesnt exceed the tuplet.

						MusObj_NoteType[] onSameBeat = this.MyNotes.MaxBeatSmallerThan_AllOfSame(note2Add.beat).Where(
					    (aNote) => ((aNote is Notehead) || (aNote is Rest))).ToArray();

						if (onSameBeat.Any())
						{
							if (GenMethods_More.BeatWithinTuplet(onSameBeat[0], tplt))
							{
								this.EnsureSafeNoteLength(onSameBeat, note2Add.beat, tplt);
							}
						}


						// If the added rest leaves a tuplet break with nothing in it, the rests in
						// that break are replaced.
						if (note2Add is Rest && AddRest_AdditionLeavesTupletBreakEmpty(note2Add, out float[] coveredBeats_EndPortion_IfCornersAreBeats_FrEnd))
						{
							AddRemoveRest_ReplaceRestsInEmptyTupletBreaks(note2Add, coveredBeats_EndPortion_IfCornersAreBeats_FrEnd);
						}

                        this.VR.SuppressTailGeneration = supVal;
					}
				}

				// Call OnAdd for the music object
				// NOTE: Done after other OnAdds because this OnAdd might forceably move bits and pieces around.
				// NOTE: Done before CommonAdd, because if it moves things around (e.g. AOIdeps), we want that to be reflected e.g.
				// by AlignValues code
				note2Add.OnAddToParentBarCompleted();

				retVal = true;

				// The common add runs after OnAddToParentBarCompleted, so any objects that OnAdd
				// moves are already in place for alignment.
				this.AddCommon(note2Add, extraNotifyInfo);


				// If it is a notehead, and there were >=2 notes on this beat before, and now it is tuplet limited,
				// then pre-emptively add a dot mark to anticipate the need for a dot.
				if (safeAdd)
				{
					if ((note2Add is Notehead || note2Add is Rest))
					{
						if (simplifyAutoRests)
						{
							this.Simplify_AutoGeneratedRests(note2Add);
						}

						if (note2Add is Notehead)
						{
                            // A dot mark is added only when two or more noteheads share the beat
                            // and the beat's tuplet-limited duration calls for a dot.
                            if (GenMethods.FindAll_AssumeMatchingAreTogether_Linear(this.MyNotes.Notes, (a) => (a.beat == note2Add.beat)).Count >= 2)
                            {
                                if (SeeIfNoteNeeds2BDotted(this.GetBeatTupDuration_TupletLimited(note2Add.beat, DurationType.Tuplet, note2Add is Rest), note2Add))
                                {
                                    Mark newDot = new Mark(MarkType.PositiveDot, note2Add.line, note2Add.beat, note2Add.beat, note2Add, this.GetSession());
                                    this.AddMark(newDot, false);
                                }
                            }
						}
					}
				}
				// The stem direction is invalidated for every successful add, safe or not.
				this.VR.InvalidateStemDirection_Unsafe(note2Add, false);
			}
			return retVal;
		}


		
		/// <summary>
		/// Determines if a note is allowed to be on a line or not.
		/// </summary>
		public bool Legal2ChangeLine(MusObj note2Add, sbyte line)
		{
			bool legalLine = true;
			// The limits start at the full sbyte range, so a type with no limits accepts any line.
			// A smaller line number is higher on the stave.
			int UpExtreme = sbyte.MinValue;
			int DownExtreme = sbyte.MaxValue;

			if (note2Add is Rest)
			{
				Rest caseRest = note2Add as Rest;
				if (GetParentDocument().S.forceRestsToFallOnTheStave)
				{
					// When rests are forced onto the stave, they are limited to lines 0 to 10.
					UpExtreme = 0;
					DownExtreme = 10;
				}
				// Breve and long rests can never change line.
				legalLine = legalLine && caseRest.SymbolType != Symbol.Rest_Breve && caseRest.SymbolType != Symbol.Rest_Long;
			}
			else if (note2Add is Mark)
			{
				Mark caseMark = note2Add as Mark;
				UpExtreme = caseMark.MaxLine;
				// For marks, UpExtreme comes from MaxLine and DownExtreme from MinLine.
				DownExtreme = caseMark.MinLine;
			}

			if (note2Add is INoteheadOrGracenote || note2Add is Rest)
			{
				this.GetHighestLowestLegalLine_Nh(note2Add.beat, out int UpExtreme_Prev, out int DownExtreme_Prev);
				// Noteheads and rests are further narrowed to the range of the clef in effect; the
				// stricter bound wins.
				UpExtreme = Math.Max(UpExtreme, UpExtreme_Prev);
				DownExtreme = Math.Min(DownExtreme, DownExtreme_Prev);
			}

			if (legalLine)
			{
				// An object already outside the range may always move back toward it, even to a
				// line that is still outside. For example, a note on line -5 with an upper limit
				// of 0 may go to -3.
				if ((note2Add.line < UpExtreme) && (line > note2Add.line))
				{
					legalLine = true;
				}
				else if ((note2Add.line > DownExtreme) && (line < note2Add.line))
				{
					legalLine = true;
				}
				else
				{
					// Otherwise the target line must lie between the limits, inclusive at both
					// ends.
					legalLine = ((UpExtreme <= line) && !(line > DownExtreme));
				}
			}

			return (legalLine);
		}

		/// <summary>
		/// Gets the range of lines a notehead may legally take, according to the clef in effect at the given timing.
		/// </summary>
		public void GetHighestLowestLegalLine_Nh(float timing, out int highestLegal, out int lowestLegal)
		{
			Mark prevClef = this.GetPrevClef(timing, null);
			MarkType mt;
			sbyte ln;
			if (prevClef == null)
			{
				// With no earlier clef, a treble clef on its default line is assumed.
				mt = MarkType.Clef_Treble;
				ln = Mark.MarkType2Line_Default(mt, parentVoice.settings.GetMarkAAD(MarkType.Clef_Treble, StemDirection.None));
			}
			else
			{
				mt = prevClef.Marktype;
				ln = prevClef.line;
			}

			// The legal range is the clef type's offsets shifted by the clef's line.
			highestLegal = global::ST.DRShared.PitchMethods_Base.HighestLegalLine[mt] + ln;
			lowestLegal = global::ST.DRShared.PitchMethods_Base.LowestLegalLine[mt] + ln;
		}

		private void EnsureSafeNoteLength(IEnumerable<MusObj_NoteType> onSameBeat, TupletType tt)
		{
			float beat = onSameBeat.First().beat;
			float nextBeat = this.GetNextBeat(beat, tt, false, onSameBeat.Any((a) => (a is Rest)));
			EnsureSafeNoteLength(onSameBeat, nextBeat, tt);
		}

		private void EnsureSafeNoteLength(IEnumerable<MusObj_NoteType> onSameBeat, float nextBeat, TupletType tt)
		{
			float beat = onSameBeat.First().beat;
			float endOfTuplet = tt.End;

			// make the nextbeat not larger than the end of the tuplet.
			if (GenMethods.BeatLargerThan(nextBeat, endOfTuplet))
			{
				nextBeat = endOfTuplet;
			}

			// Convert to tuplet duration so seeing if it is over-length is straight-forward
			float tpletDur = TupletType.RealDuration2TupletDuration(nextBeat - beat, tt);

			// Ensure that all attached tail/ties etc are not above max length.
			float returnDur;
			List<Rest> rests = Voice.BreakUpNotesThatRequireTies_maxNoteLength(onSameBeat.First(), tpletDur, this.GetParentDocument().S.forceRestsToFallOnTheStave, out returnDur);

			// Add rests
			if (rests.Any())
			{
				this.AddRests(rests);
				// When overflow rests are added, the note now ends where the earliest of those
				// rests begins.
				nextBeat = Math.Min(nextBeat, rests.Min((a) => (a.beat)));
			}

			foreach (var item in onSameBeat)
			{
				if ((item is Notehead) || (item is Rest))
				{
					this.AutoSelectNoteOrRestSymbol(item, nextBeat, endOfTuplet);
				}
			}

			// Ensure all grace noteheads are the same symbol

			MusObj_NoteType a1 = onSameBeat.FirstOrDefault((a) => (!SymbolAndEnumMethods.IsRest(a.SymbolType)));

			if (a1 != null)
			{
				EnsureSameNoteheadOnSameBeat_ox(a1.SymbolType, a1.beat);
			}
		}

		/// <param name="nextNotesBeat">The next note in its attached voice it this one has voice attached, or otherwise</param>
		private void AutoSelectNoteOrRestSymbol(MusObj_NoteType curr, float nextNotesBeat, float endOfTuplet)
		{
			// The end is clamped again, so callers that pass an unclamped next beat still stay
			// within the tuplet.
			nextNotesBeat = Math.Min(nextNotesBeat, endOfTuplet); // for tuplets ...
			float newLenR = nextNotesBeat - curr.beat;

			if (curr is Notehead) // Rest relationships are used later
			{
				// Change the notehead symbol to the shortest symbol possible to fill time
				curr.SetSymbolType(SymbolAndEnumMethods2.Duration2NoteSymbol(newLenR, curr));
			}
			else if (curr is Rest)
			{
				List<float> returnDiff;
				// Rests are chosen from the tuplet duration, and the first symbol returned is
				// used.
				var a = SymbolAndEnumMethods.Duration2RestSymbol_safe(RealDuration2TupletDuration(newLenR, curr), true, out returnDiff);

				curr.SetSymbolType(a[0]);
			}
			else
			{
				throw new NotSupportedException(" Music object type not supported for this method");
			}
		}

		public void AddClefAndRetainPitches(Mark clefOrKS2Add, bool transposeRests, bool splitNotesIfMarkIsSplittingType)
		{
			// The clef offset is measured against the clef in effect before the new clef is added;
			// after the add, GetPrevClef could return the new clef.
			int originalPitchOfSubsequentClef = PitchMethods.Transpose_NoLinesToIncrement(this.GetPrevClef(clefOrKS2Add.beat, null), clefOrKS2Add);
			this.AddMark(clefOrKS2Add, splitNotesIfMarkIsSplittingType);

			this.RetainPitches_Clef(clefOrKS2Add, transposeRests, originalPitchOfSubsequentClef);
		}

		public void AddKSAndRetainPitches(KeySignature KS2Add, bool transposeRests, bool splitNotesIfMarkIsSplittingType)
		{
			// Cache the previous state of objects/KS
			KeySignature prevKS = this.GetPrevKS(KS2Add.beat, KS2Add);
            Tuple<MusObj_NoteType, Pitch>[] transposedMap;
			Pitch splitNotePitch;
			bool breakNoteIntoTwo;

			// Pitches are retained only when there is an earlier key signature of a different type
			// and accidentals may be added to this bar. Otherwise the key signature is just added.
			if ((prevKS != null) && (prevKS.KSType != KS2Add.KSType) && this.Legal2AddAccidentalsToBar())
			{
                transposedMap = this.GetRetainPitchesMap(KS2Add, transposeRests);
				// A split is needed only if the caller allows splitting and the key signature's
				// beat is not a legal place for a splitting mark.
				breakNoteIntoTwo = splitNotesIfMarkIsSplittingType && !this.BeatIsLegalForSplittingTypeMark(KS2Add.beat, true, out _);
				if (breakNoteIntoTwo)
				{
					MusObj_NoteType noteLastBeforeKS = MyNotes.Last((a) => (GenMethods.BeatSmallerThan(a.beat, KS2Add.beat) && ((a is Notehead) || (a is Rest))));
					splitNotePitch = PitchMethods.GetPitch(noteLastBeforeKS);
					// A rest before the key signature is not split unless rests are being
					// transposed.
					if ((noteLastBeforeKS is Rest) && !transposeRests)
					{
						breakNoteIntoTwo = false;
					}
				}
				else
				{
					splitNotePitch = default(Pitch);
				}
			}
			else
			{
				transposedMap = null;
				splitNotePitch = default(Pitch);
				breakNoteIntoTwo = false;
			}

			// Order IMPORTANT, set transposes second, so key sigs dont mess up
			// transpose
			AddMark(KS2Add, splitNotesIfMarkIsSplittingType);

			if (transposedMap != null)
			{
				if (breakNoteIntoTwo)
				{
					// The split is bounded by the first transposed object's beat, but only when
					// that object lies in this bar. Otherwise the bound is the next key change in
					// this bar, or the end of the bar.
					KeySigManager.GetNextKSChange(KS2Add.beat, out int nextKSBar, out float nextKSBeat);
					float maxBeat = (transposedMap.Any() && (transposedMap[0].Item1.ParentBar == this)) ? transposedMap[0].Item1.beat : ((nextKSBar == BarNumber) ? nextKSBeat : float.PositiveInfinity);
					IEnumerable<MusObj_NoteType> onSameBeat = MyNotes.FindAll_BeatBetweenExclusive(KS2Add.beat, maxBeat);
					// ^ Use MaxBeat as maxBeat to stop music from replacing other notes in the bar that shouldn't be replaced

					// V THIS DOESNT NEED TO BE AN IMPORTANT EXTENSION BECAUSE THERE MUST BE A CLEF (AND ITS GR NOTE IS SAME SYMBOL) THAT CAN
					// ONLY BOUND ITS MODIFICATION (WHICH IS ANOTHER STRONG REASON TO HAVE FORCED CLEFS [MARKS]).
					if (transposeRests)
					{
						onSameBeat = onSameBeat.Where((a) => (a is Notehead || a is Rest || a is Notehead_Grace));
					}
					else
					{
						onSameBeat = onSameBeat.Where((a) => (a is Notehead || a is Notehead_Grace));
					} // ?(uses transposedMap as determiner of objects to be replaced and which are treated as tone modifiers)
					// Each object between the key signature and that bound takes the pitch of the
					// note it was cut from, the last one on its line before the key signature.
					SetPitches(onSameBeat.Select((a) => (new Tuple<MusObj_NoteType, Pitch>(a, PitchMethods.GetPitch(MyNotes.Last((b) => (GenMethods.BeatSmallerThan(b.beat, KS2Add.beat) && (b.line == a.line))))))).ToArray());
				}

				// The retained-pitch map is applied after the key signature is in place. Applying
				// it before would let the new key signature alter the transposed notes.
				SetPitches(transposedMap);
			}
		}

		/// <summary>
		/// Cuts note short at beat: a note on the same line with the same stem and symbol is put at
		/// beat, so the original ends there and the new note sounds on. Returns the new note.
		/// </summary>
		public Notehead SplitNote(Notehead note, float beat)
		{
			return this.VR.RequestNote_Unsafe(beat, note.line, note.StemDirection, note.SymbolType);
		}

		/// <summary>
		/// Removes a clef. With retainPitches the music it governed keeps its pitches under the
		/// clef in force once it is gone: its lines move by the difference of the two clefs.
		/// </summary>
		public void RemoveClefAndRetainPitches(Mark clef2Remove, bool transposeRests, bool retainPitches)
		{
			if (retainPitches)
			{
				Mark clefInForceAfter = this.GetPrevClef(clef2Remove.beat, clef2Remove, false);
				int noLines2Increment = PitchMethods.Transpose_NoLinesToIncrement(clef2Remove, clefInForceAfter);
				this.RetainPitches_Clef(clef2Remove, transposeRests, noLines2Increment, null);
			}
			this.RemoveMark(clef2Remove, true);
		}

		/// <summary>
		/// Removes a key signature. With retainPitches the notes it governed keep their pitches
		/// under the key signature in force once it is gone (accidentals are added where needed).
		/// </summary>
		public void RemoveKSAndRetainPitches(KeySignature KS2Remove, bool retainPitches)
		{
			// The map is taken while the key signature still stands, as AddKSAndRetainPitches
			// does before adding one.
			Tuple<MusObj_NoteType, Pitch>[] transposedMap = retainPitches && this.Legal2AddAccidentalsToBar()
				? this.GetRetainPitchesMap(KS2Remove, false)
				: null;

			this.RemoveMark(KS2Remove, true);

			if ((transposedMap != null) && transposedMap.Any())
			{
				SetPitches(transposedMap);
			}
		}

		/// <summary>
		/// Add ('overrides') a mark from another bar. This will mutate the mark (for simplicity)
		/// </summary>
		internal void AddMark(Bar copyAllMarkTypesFrom, bool disposeItemsNotCopied, bool splitNotesIfMarkIsSplittingType)
		{
			// Marks are taken from the end. This keeps the loop valid if adding a mark here
			// removes it from the source bar.
			for (int n = copyAllMarkTypesFrom.MyMarks.Marks.Count - 1; n >= 0; n--)
			{
				Mark aMark = copyAllMarkTypesFrom.MyMarks.Marks[n];
				this.AddMark(aMark, splitNotesIfMarkIsSplittingType);
			}

			for (int n = copyAllMarkTypesFrom.MyMarks.TextMarks.Count - 1; n >= 0; n--)
			{
				this.AddTextMark(copyAllMarkTypesFrom.MyMarks.TextMarks[n]);
			}
		}

		public bool AddMark(MusObj_MarkType mark2Add, bool splitNotesIfSplittingType)
		{
			bool ret;
			if (mark2Add is Mark)
            {
				ret = (this.AddMark(mark2Add as Mark, splitNotesIfSplittingType));
            }
			else
			{
				ret = this.AddTextMark(mark2Add as TextMark);
			}
			return ret;
		}

		/// <summary>
		/// questionable documentation, to do with text marks
		/// </summary>
		public bool AddTextMark(TextMark mark2Add)
		{
			if (this.HideModeOn && !mark2Add.IsHideModeExempt)
			{
				mark2Add.SetDontDraw_SingleFlag(DontDraw_Reasons.PageStart, true, false, UpdateType.Stealth);
			}
			mark2Add.SetParentBar(this);
			bool retVal = this.MyMarks.Add(mark2Add);
			this.AddCommon(mark2Add);

			mark2Add.OnAddToParentBarCompleted();

			return (retVal);
		}

		/// <summary>
		/// Adds the mark to this bar (Only dependent marks added)
		/// </summary>
		public bool AddMarkAndAllDependents(Mark mark2Add, bool splitNotesIfAnyMarksAreSplittingType)
		{
			bool retVal = true;
			// Dependants are collected before the mark is added, because adding may change the
			// mark's dependants.
			MusObj[] dependentsLogicalTree = mark2Add.GetAllAOIDependants().ToArray();
			// Add mark
			retVal = this.AddMark(mark2Add, splitNotesIfAnyMarksAreSplittingType);
			// Add dependants
			foreach (MusObj dependent in dependentsLogicalTree)
			{
				// Once any add fails, the remaining dependants are skipped because of
				// short-circuiting. Items already added stay added.
				retVal = retVal && this.AddMusObj(dependent, splitNotesIfAnyMarksAreSplittingType);
			}

			return (retVal);
		}

		public bool AddMark(IEnumerable<Mark> marks2Add, bool splitNotesIfAnyMarksAreSplittingType)
		{
			bool succ = true;
			foreach (var m in marks2Add)
			{
				if (!this.AddMark(m, splitNotesIfAnyMarksAreSplittingType))
				{
					succ = false;
					// The loop stops at the first failure; marks added before it stay in the bar.
					break;
				}
			}
			return (succ);
		}

		public bool AddMark(Mark mark2Add, bool splitNotesIfSplittingType = true)
		{
            bool retVal = true;
			Rest ifAutoRest_ChangeMarkTypeTo_ObjectRef = null;
			if (!mark2Add.IsStubObject)
			{
				ifAutoRest_ChangeMarkTypeTo_ObjectRef = this.AddMark_Sub_Preprocess_SplittingMarks(mark2Add, splitNotesIfSplittingType, out ifAutoRest_ChangeMarkTypeTo_ObjectRef);
			}
			this.AddMark_Sub_Preprocess1(mark2Add);
			this.AddMark_Sub_Preproccess_AlignMarks(mark2Add);
			//Handle Hmodes
			if (SymbolAndEnumMethods.InducesHideMode(mark2Add.Marktype))
			{
				// Hide notes in this bar
				this.SetHideMode_Repeat2BarsMark(true);

				// Hide notes in next bar (including the next visual rep, if it exists) if this is a repeat2barsmark
				if (mark2Add.Marktype == MarkType.Repeat2Bars)
				{
					if (this.NextBar != null)
					{
						// A repeat-two-bars mark also hides the following bar, if there is one.
						this.NextBar.SetHideMode(true);
					}
				}
			}
			else if (this.HideModeOn && !mark2Add.IsHideModeExempt)
			{
				mark2Add.SetDontDraw_SingleFlag(DontDraw_Reasons.PageStart, true, false, UpdateType.Stealth);
			}
			if (mark2Add.Marktype == MarkType.Repeat2Bars)
			{
				// No row may end after a bar holding a repeat-two-bars mark.
				this.rowEndAllowed_Repeat2BarsMark = false;
			}
			if (mark2Add.Marktype == MarkType.DoNotDropLine) { this.RowEndAllowed = false; }

			//Add to parentbar
			bool prevSuppVal = mark2Add.suppressAOICalculations;
			// AOI calculations are suppressed while the parent is set and the mark is stored, so
			// they never see a half-added mark. The previous value is restored afterwards.
			mark2Add.suppressAOICalculations = true;
			mark2Add.SetParentBar(this);
			this.MyMarks.Add(mark2Add);
			if (ifAutoRest_ChangeMarkTypeTo_ObjectRef != null)
			{
				ifAutoRest_ChangeMarkTypeTo_ObjectRef.VR.IsAutomaticallyGenerated_RemoveOverride();
			}
			mark2Add.suppressAOICalculations = prevSuppVal;

			this.AddCommon(mark2Add);

			// Due to lmark having priority in AOI calculations, it is legal for a Left Barline that must be moved to the correct position //at last
			this.UpdateLeftBarline_Request_ItemAddedOrRemoved(mark2Add);

			mark2Add.OnAddToParentBarCompleted();

			return (retVal);
		}

        private void AddMark_Sub_Preproccess_AlignMarks(Mark mark2Add)
		{
			if (mark2Add.AlignWithSameType)
			{
				Mark[] oppMatchingMarks_realNotGrace_ExSetMk;
				// For grace-size marks, matches are related, aligning, grace-size marks whose beat
				// equals this mark's end beat. Sharing a parent with any match turns off alignment
				// for the new mark.
				if (mark2Add.parents.Any() && mark2Add.parents[0].IsGraceNoteSize)
				{
					oppMatchingMarks_realNotGrace_ExSetMk = (from a in this.MyMarks.Marks
					where (a.AlignWithSameType && Mark.MarkTypesAreRelated(a, mark2Add) && GenMethods.BeatsEqual(a.beat, mark2Add.beat_to) &&
                    a.parents.Any() && a.parents[0].IsGraceNoteSize)
                    select a).ToArray<Mark>();

					if (GenMethods.IndexOf(oppMatchingMarks_realNotGrace_ExSetMk, ((Mark a) => 
					GenMethods.ContainsAny(a.parents, mark2Add.parents))) > -1)
					{
						mark2Add.AlignWithSameType = false;
					}
				}
				else
				{
					// For normal marks, matches must share the stem direction and not be grace
					// size. A match on the same beat turns off alignment for the new mark.
					oppMatchingMarks_realNotGrace_ExSetMk = (from a in this.MyMarks.Marks
					where (a.AlignWithSameType && Mark.MarkTypesAreRelated(a, mark2Add) && (a.StemDirection == mark2Add.StemDirection) && !a.IsGraceNoteSize)
                    select a).ToArray<Mark>();

					if (GenMethods.IndexOf(oppMatchingMarks_realNotGrace_ExSetMk, ((Mark a) => 
					GenMethods.BeatsEqual(a.beat, mark2Add.beat))) > -1)
					{
						mark2Add.AlignWithSameType = false;
					}
				}
				
				// The first match, the new mark and both sets of mutual dependants are joined into
				// one mutually dependent group.
				if (oppMatchingMarks_realNotGrace_ExSetMk.Any<Mark>())
				{
					List<MusObj_MarkType> aOIsAll = new List<MusObj_MarkType>
					{
						oppMatchingMarks_realNotGrace_ExSetMk[0]
					};
					aOIsAll.AddRange(oppMatchingMarks_realNotGrace_ExSetMk[0].GetMutualAOIDependants_MarkType());
					aOIsAll.Add(mark2Add);
					aOIsAll.AddRange(mark2Add.GetMutualAOIDependants_MarkType());
					MusObj_MarkType.MakeMutuallyDependent(aOIsAll, true, false);
				}
			}
		}
		#endregion
	}
}
