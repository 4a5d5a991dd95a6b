/*
 * Represents one score mark (a clef, barline, accidental, hairpin part, pedal, label, shifter,
 * time signature and many other symbols) that either hangs off one or more parent objects or
 * stands alone at a beat in a bar. The mark type drives a set of per-type tables in the static
 * methods: auto-arrange priority and overlap sets, default arrange direction, default line,
 * keep-off-stave default, line limits and copy rule. Setting Marktype re-runs SetAutoArrangeParams
 * and, once the mark is in a bar, recomputes its direction and line limits from the voice and
 * score settings. SetLine then clamps every line into those limits. Parent links live in the
 * parents array and are mirrored by registering the mark as an AOI dependent of each parent. For
 * protobuf reading, Ser_Parents first stores the saved UIDs, and Ser_AddParent later fills each
 * slot.
 */
using ProtoBuf;
using System;
using System.Globalization;
using System.Linq;
using System.CodeDom.Compiler;
using System.Windows;
using System.Xml.Serialization;
using Linq = System.Linq;
using Printing = System.Printing;
using Text = System.Text;

namespace DRWPF.SydeRio {
	/// <summary>
	///  Score or generic type Make, Rests, Repeat signs and Clefs.
	/// </summary>
	/// <remarks>
	/// Will become "generic" type mark like generic AA in the future.
	/// Analysis: Marktype should be a enumerationtype, note number
	/// restricted to only the few that make sense, line restricted o
	/// what makes sense.(If user has more vertical lines in normal
	/// view, it will not make sense?)
	/// </remarks>
	[ProtoContract,  ProtoInclude(1, typeof(Mark_Ranging)),  ProtoInclude(2, typeof(KeySignature))]
	public class Mark : MusObj_MarkType, IOwnsParents, IMusObjPlaceholder_Mark_SingleParent, IMusObjPlaceholder_Mark_Base, IMusObjPlaceholder_Mark_Base1, IMusObjPlaceholder_MarkType, IMusObjPlaceholder_Mark_ManyParents {
		/// <summary>
		/// Adds the same fixed offset that IsStandalone_BeatShifted tests with, and only when that
		/// test is true; otherwise the beat comes back unchanged. Example: a shifted mark at beat 2
		/// gives 2.0011000001.
		/// </summary>
		public float Beat_NotShifted { get { return beat + (IsStandalone_BeatShifted() ? 0.0011000001f : 0f); } }

		/// <summary>
		/// Backing field for Marktype; Ser_Marktype writes it directly, so reading from a stream
		/// skips the setter's side effects.
		/// </summary>
		private MarkType _markType;
		public MarkType Marktype {
			get { return _markType; }
			set {
				MarkType old = _markType;
				this._markType = value;
				// Runs on every assignment, even when the value is unchanged. It throws
				// NotSupportedException for a type without a case in SetAutoArrangeParams, so
				// assigning such a type fails here.
				SetAutoArrangeParams(this);
				// Direction and line limits can only be recomputed inside a bar, because the
				// settings are reached through ParentBar.parentVoice. The event fires after that
				// recomputation, and only on a real change.
				if (old != _markType) {
					if (ParentBar != null)
						SetAutoArrangeDirAndMaxMinLines(this);
					if (MarkTypeChanged != null)
						MarkTypeChanged(this, new EventArgs_Generic<MarkType>(_markType));
				}
			}
		}
		/// <summary>
		/// Subscribers are dropped in Dispose.
		/// </summary>
		public event EventHandler<EventArgs_Generic<MarkType>> MarkTypeChanged;

		private TimeSignature _TimeSig;
		/// <summary>
		///  The time signature to use for this Time Signature mark.  Might
		///  be different than the ParentBar.Timesig!
		/// </summary>
		public TimeSignature TimeSig {
			get { return _TimeSig; }
			set {
				// The field is written only when Equals reports a different value; no event or
				// layout update follows a change.
				if (!_TimeSig.Equals(value))
					_TimeSig = value;
			}
		}

		/// <summary>
		/// The two defaults span the whole sbyte range (-128..127), so SetLine clamps nothing until
		/// SetMinAndMaxLines narrows them.
		/// </summary>
		private const sbyte minLineDefault = -128;
		private sbyte _minLine = minLineDefault;
		public sbyte MinLine  { get { return _minLine; } }

		private const sbyte maxLineDefault = sbyte.MaxValue;
		private sbyte _maxLine = maxLineDefault;
		public sbyte MaxLine { get { return _maxLine; } }

		/// <summary>
		/// Filled by SetAlignWithSameType from the mark type and saved as proto member 7.
		/// </summary>
		private bool _alignWithSameType;
		internal bool AlignWithSameType {
			get { return _alignWithSameType; }
			set { _alignWithSameType = value; }
		}

		/// <summary>
		/// Mark that are not "real", but placeholders for putting new marks in.
		/// </summary>
		/// <remarks>
		/// This is used inserting a Mark into score:  upon a click, we insert a stub until they enter a legal
		/// value.  This objects don't need to be Deleted nor Disposed.
		///
		/// This also, for the same reason, is disabled when mouse highlighting.
		/// </remarks>
		public bool IsStubObject;

		/// <summary>
		/// Never null: the setter turns null into an empty array, so callers can enumerate it
		/// without a check.
		/// </summary>
		private MusObj[] _parents = new MusObj[0];
		public MusObj[] parents {
			get { return _parents; }
			// Only the array is replaced here; registering as an AOI dependent of each parent is
			// done by SetParents.
			set {
				_parents = value == null ? new MusObj[0] : value;
				// Dispose sets the disposed flag before it clears the parents, so this AOI
				// recalculation is skipped during teardown.
				if (!IsDisposed)
					SetAOI();
			}
		}

		public override bool IsLegalToHide_User {
			// Types that are never published stay visible even when the base rules would let the
			// user hide them.
			get { return base.IsLegalToHide_User && !SymbolAndEnumMethods.IsNeverPublished(Marktype); }
		}

		internal bool TextMarksAllowed {
			// Text marks may attach only to hairpin-family marks, Shifter_Jump and StopLetRing.
			get { return IsCresOrDecres() || Marktype == MarkType.Shifter_Jump || Marktype == MarkType.StopLetRing; }
		}

		/// <summary>
		/// Raw MIDI value, exposed through GetMidiDataRaw and SetMidiMarkMessage and saved as proto
		/// member 9.
		/// </summary>
		private int? midiData_Int;
		/// <summary>
		/// UIDs read from the stream, kept so that Ser_AddParent can find each parent's slot.
		/// </summary>
		private int[] _ser_Parents;

		/// <summary>
		/// Tags 1 and 2 are taken by the ProtoInclude subtypes, so members start at 3; changing a
		/// tag would stop saved data from reading back into the same member.
		/// </summary>
		[ProtoMember(3)]
		public MarkType Ser_Marktype {
			get { return _markType; }
			set { _markType = value; }
		}
		[ProtoMember(4)]
		public TimeSignature Ser_TimeSig {
			get { return _TimeSig; }
			set { _TimeSig = value; }
		}
		/// <summary>
		/// IsRequired makes protobuf-net write the value even when it is zero. Otherwise a saved 0
		/// could be skipped, and reading would leave the field at its initializer default of -128
		/// (or 127 for the max line).
		/// </summary>
		[ProtoMember(5, IsRequired = true)]
		public sbyte Ser_MinLine {
			get { return _minLine; }
			set { _minLine = value; }
		}
		[ProtoMember(6, IsRequired = true)]
		public sbyte Ser_MaxLine {
			get { return _maxLine; }
			set { _maxLine = value; }
		}
		[ProtoMember(7)]
		public bool Ser_AlignWithSameType {
			get { return _alignWithSameType; }
			set { _alignWithSameType = value; }
		}
		[ProtoMember(8)]
		public int[] Ser_Parents {
			// Saves parents as their UIDs in the array's current order; that order is what
			// Ser_AddParent restores.
			get { return parents.Select(a => a.UID).ToArray(); }
			set {
				_ser_Parents = value;
				// Creates one null slot per saved UID. The parents setter also runs SetAOI here,
				// before the slots are filled.
				parents = new MusObj[_ser_Parents.Length];
			}
		}
		protected override void Ser_AddParent(MusObj par) {
			// Puts the parent into the slot where its UID was saved. Example: with saved UIDs [17,
			// 42], the parent whose UID is 42 goes into slot 1.
			int index = GenMethods.IndexOf(_ser_Parents, a => a == par.UID);
			parents[index] = par;
		}
		[ProtoMember(9)]
		public int? Ser_MidiData {
			get { return midiData_Int; }
			set { midiData_Int = value; }
		}

		/// <summary>
		/// The MIDI value of a mark that uses MIDI data (for example the tempo denominator of a
		/// fermata); null when none is set.
		/// </summary>
		public int? GetMidiDataRaw() {
			return midiData_Int;
		}

		/// <summary>
		/// Passing null clears the stored value.
		/// </summary>
		public void SetMidiMarkMessage(int? midiData) {
			midiData_Int = midiData;
		}

		/// <summary>
		/// Leaves every field at its default; MusObj_Initial is not called on this path.
		/// </summary>
		public Mark() { }

		/// <summary>
		/// Used in clipboard only
		/// </summary>
		public Mark(MarkType myMark, sbyte lineMarkIsOn, float timing, MusObj[] parentNotes, object unused, Session sess) {
			// Session setup comes before Mark_common, which sets the line, type, timing and
			// parents on this object.
			MusObj_Initial(sess);
			Mark_common(myMark, lineMarkIsOn, timing, timing, parentNotes);
		}

		/// <summary>
		///  Builtin lines
		/// </summary>
		public Mark(MarkType myMark, float timing, Session sess, VoiceSettings vsf) {
			MusObj_Initial(sess);
			// The starting line comes from the type's default line for the direction that the
			// voice settings give this type (with no stem preference).
			sbyte lineMarkIsOn = MarkType2Line_Default(myMark, vsf.GetMarkAAD(myMark, StemDirection.DontCare));
			// A null parent reaches Mark_common as a one-element array and is filtered out there,
			// so the mark ends up with no parents.
			Mark_common(myMark, lineMarkIsOn, null, timing, timing);
		}

		/// <summary> For Undo or in the XML reader. </summary>
		public Mark(MarkType myMark, float timing, sbyte lineOfMark, Session sess) {
			MusObj_Initial(sess);
			// The cast picks the single-parent overload of Mark_common.
			Mark_common(myMark, lineOfMark, (MusObj)null, timing, timing);
		}

		/// <summary> Generic constructor. </summary>
		public Mark(MarkType myMark, sbyte lineMarkIsOn, float timing, float timing_to, MusObj parentNote, Session sess) {
			MusObj_Initial(sess);
			Mark_common(myMark, lineMarkIsOn, parentNote, timing, timing_to);
		}
		/// <summary> Generic constructor. </summary>
		public Mark(MarkType myMark, sbyte lineMarkIsOn, float timing, float timing_to, MusObj[] parentNotes, object unused, Session sess) {
			MusObj_Initial(sess);
			Mark_common(myMark, lineMarkIsOn, timing, timing_to, parentNotes);
		}

		/// <summary> For Time Sig Changes. </summary>
		public Mark(TimeSignature timeSignature, Session sess, bool isStubObject) {
			// The stub flag must be set before Mark_common assigns the type, because
			// SetAutoArrangeParams gives a stub time signature priority 401 instead of 0.
			// SetAutoArrangeDirAndMaxMinLines also gives stubs the Split direction.
			this.IsStubObject = isStubObject;
			MusObj_Initial(sess);
			// Set before the type is assigned, so the signature is present when the mark becomes a
			// TimeSig mark.
			TimeSig = timeSignature;
			Mark_common(MarkType.TimeSig, 5, 0.5f, 0.001f, new MusObj[0]);
		}

		/// <summary> For Time Sig Changes. </summary>
		public Mark(TimeSignature timeSignature, Session sess) {
			MusObj_Initial(sess);
			TimeSig = timeSignature;
			// Same as the constructor above, but IsStubObject stays false.
			Mark_common(MarkType.TimeSig, 5, 0.5f, 0.001f, new MusObj[0]);
		}

		/// <summary>
		/// Wraps the single parent in an array; a null parent is dropped later when the array is
		/// filtered.
		/// </summary>
		protected void Mark_common(MarkType myMark, sbyte lineMarkIsOn, MusObj parentNote, float timing, float timing_to) {
			Mark_common(myMark, lineMarkIsOn, timing, timing_to, new MusObj[] { parentNote });
		}
		protected void Mark_common(MarkType myMark, sbyte lineMarkIsOn, float timing, float timing_to, MusObj[] parentNotes) {
			// Clamps the line to the current limits without updating the AOI. The type is not
			// assigned yet, so the clef and dot branches in SetLine test whatever type the mark
			// already has.
			SetLine(lineMarkIsOn, false, false, UpdateType.All);
			// Mark types that sit at or before beat 1 get fixed timings: clefs move to 0.1 and
			// Pedal_ClearedByEnd to 0.2. Example: a clef created at 1.0 ends up at 0.1, while a
			// clef at 2.0 falls through to the check at the end of the chain.
			if (SymbolAndEnumMethods.IsClef(myMark) && GenMethods.Beat1SmallerThanOrEqual(timing, 1f))
				timing = timing_to = 0.1f;
			else if (myMark == MarkType.Pedal_ClearedByEnd && GenMethods.Beat1SmallerThanOrEqual(timing, 1f))
				timing = timing_to = 0.2f;
			else if (myMark == MarkType.Label_PlayOptional && GenMethods.Beat1SmallerThan(timing, 1f)) {
				timing = timing_to = 0.1f;
				myMark = MarkType.Label_FineOptional; }
			else if (!SymbolAndEnumMethods.MarkTypeIsAllowedDiffTimingVals(myMark))
				timing_to = timing;
			// Goes through the setter, so the auto-arrange parameters are set from the final type,
			// including the Label_FineOptional swap above.
			Marktype = myMark;
			MarkType_Common(timing, timing_to, parentNotes, true);
			// Null entries are dropped, and a null array becomes an empty one through the parents
			// setter.
			parents = parentNotes == null ? null : parentNotes.Where(a => a != null).ToArray();
			SetAlignWithSameType(this);
		}

		/// <summary>
		/// The base-level parent is the leftmost parent in score order, or null when there are
		/// none.
		/// </summary>
		public override IMusObjPlaceHolder GetParent() {
			MusObj left, right;
			GetParents_LeftAndRightMost(out left, out right);
			return left;
		}

		/// <summary>
		/// Sorts on each call; returns null when there are no parents.
		/// </summary>
		public MusObj GetParent_LeftMost() {
			if (parents.Any())
				return GetParentsOrdered().First();
			else
				return null;
		}
		public MusObj GetParent_RightMost() {
			if (parents.Any())
				return GetParentsOrdered().Last();
			else
				return null;
		}
		/// <summary>
		/// Sorts once and reads both ends; a single parent comes back as both leftMost and
		/// rightMost.
		/// </summary>
		public void GetParents_LeftAndRightMost(out MusObj leftMost, out MusObj rightMost) {
			if (parents.Any()) {
				var ordered = GetParentsOrdered();
				leftMost = ordered.First();
				rightMost = ordered.Last();
			}
			else {
				leftMost = null;
				rightMost = null;
			}
		}
		/// <summary>
		/// Orders by bar number, then beat (using the beat comparer), then GnOrder, then the
		/// horizontal AOI position. Every parent needs a ParentBar for this to work.
		/// </summary>
		public IOrderedEnumerable<MusObj> GetParentsOrdered() {
			return parents.OrderBy(a => a.ParentBar.BarNumber).ThenBy(a => a.beat, Comparers.BeatComparer).ThenBy(a => a.GnOrder).ThenBy(a => a.AreaOfInfluence.X);
		}

		/// <summary>
		/// Needs a ParentBar whose voice and score supply the settings.
		/// </summary>
		private AutoArrangeDirection GetDefaultAAD() { return GetDefaultAAD(this.Marktype, StemDirection, ParentBar.parentVoice.settings, ParentBar.parentVoice.ParentMuso.Settings); }
		/// <summary>
		/// The hairpin family uses the score's crescendo default, and Fermata uses the score's
		/// fermata direction. Every other type reads the voice setting for its stem direction.
		/// </summary>
		public static AutoArrangeDirection GetDefaultAAD(MarkType mt, StemDirection sd, VoiceSettings vs, MusoSettings ms) {
			if (SymbolAndEnumMethods.MarkTypesAreRelated(mt, MarkType.CrescendoBegin_))
				return ms.CrescendoDefaultAAD;
			else if (mt == MarkType.Fermata)
				return ms.FermataAAD;
			else
				return vs.GetMarkAAD(mt, sd);
		}
		protected override bool GetIsHideModeExemptOverride() {
			// Stubs are exempt from hide mode, so a placeholder stays visible while the user is
			// entering a value.
			return base.GetIsHideModeExemptOverride() || IsStubObject;
		}

		internal override void SetStemDir(StemDirection newSD, bool setSDOfDependants, bool updateThisAOI,
			bool updateDependentsAOIs, UpdateType uForAOIAndSD) {
				// Supplies the settings through ParentBar, so this overload needs the mark to be
				// in a bar.
				SetStemDir(newSD, setSDOfDependants, updateThisAOI, updateDependentsAOIs, uForAOIAndSD, ParentBar.parentVoice.settings, ParentBar.parentVoice.ParentMuso.Settings);
		}
		internal void SetStemDir(StemDirection newSD, bool setSDOfDependants, bool updateThisAOI,
			bool updateDependentsAOIs, UpdateType uForAOIAndSD, VoiceSettings vs, MusoSettings ms) {
			// Inside a bar, a fermata accepts only the score's fermata stem direction; any other
			// value is ignored.
			if (this.Marktype == MarkType.Fermata && this.ParentBar != null && newSD != ParentBar.parentVoice.ParentMuso.Settings.FermataStemDirection)
				return;
			// Sets the direction first without AOI updates. The default arrange direction depends
			// on stem direction, so the direction and line limits are recomputed before any layout
			// work.
			base.SetStemDir(newSD, setSDOfDependants, false, false, uForAOIAndSD);
			SetAutoArrangeDirAndMaxMinLines(this, vs, ms);
			// The second base call only refreshes AOIs; it passes false for dependants' stem
			// direction because the first call already handled them.
			if (updateThisAOI || updateDependentsAOIs)
				base.SetStemDir(newSD, false, updateThisAOI, updateDependentsAOIs, uForAOIAndSD);
		}

		internal override void SetLine(sbyte newLine, bool updateThisAOI, bool updateDependentsAOIs, UpdateType u) {
			newLine =  Math.Min( Math.Max(newLine, _minLine), _maxLine);
			// Line-changed events are held back during the base call, and the earlier flag is
			// restored afterwards rather than cleared, so an outer caller's suppression survives.
			bool old = this.suppressLineChangedEvent;
			suppressLineChangedEvent = true;
			base.SetLine(newLine, updateThisAOI,updateDependentsAOIs, u);
			// A clef's line affects key signatures, so the bar's key signature manager is told
			// about it. This path uses ParentBar without a null check, while the dot branch checks
			// it.
			if (SymbolAndEnumMethods.IsClef(Marktype))
				ParentBar.KeySigManager.NotifyClefAddedChangedOrRemoved(this, false, false, this.beat);
			else if (this.Marktype == MarkType.Augmentation_Dot && ParentBar != null)
				ParentBar.RefreshDotVisibility_Request(beat);
			suppressLineChangedEvent = old;
		}

		/// <summary>
		/// True for any mark type related to CrescendoBegin_, which covers the hairpin starts and
		/// ends.
		/// </summary>
		public bool IsCresOrDecres() { return SymbolAndEnumMethods.MarkTypesAreRelated(this.Marktype, MarkType.CrescendoBegin_); }

		/// <summary> Readable string representation of class. </summary>
		public override string ToString() { return base.ToString() + Marktype.ToString(); }

		public override IDeepCloneable DeepClone() {
			// The clone's parent array is reset to empty so that it shares no parent links with
			// the source. The field is set directly, so no AOI update runs.
			Mark m = (Mark)base.DeepClone();
			m._parents = new MusObj[0];
			return m;
		}

		internal override void OnAddToParentBarCompleted() {
			base.OnAddToParentBarCompleted();
			// A fermata first takes the score's fermata stem direction, updating dependants and
			// AOIs. This happens before the general direction and line-limit recalculation that
			// follows.
			if (this.Marktype == MarkType.Fermata)
				this.SetStemDir(this.ParentBar.parentVoice.ParentMuso.Settings.FermataStemDirection, true, true, true, UpdateType.None);
			SetAutoArrangeDirAndMaxMinLines(this);
			// Each kind of mark tells the bar the bookkeeping it needs: clefs notify the key
			// signature manager, accidentals the accidental tracking, a time signature refreshes
			// the nearest earlier key signature, and dots refresh dot visibility.
			if (SymbolAndEnumMethods.IsClef(this.Marktype))
				this.ParentBar.KeySigManager.NotifyClefAddedChangedOrRemoved(this, false, false, beat);
			else if (SymbolAndEnumMethods.IsAccidental(_markType))
				ParentBar.NotifyAccidentalAdded(this);
			else if (_markType  == MarkType.TimeSig) {
				// Takes the last key signature in the bar's mark list whose beat is at or before
				// this one.
				Mark prev = ParentBar.MyMarks.Marks.LastOrDefault(a => a  is KeySignature && a.beat.BeatSmallerThanOrEqual(beat));
				if (prev != null)
					prev.SetAOI(UpdateType.All); } //2020-06-20:  necessary for local KS spacing
			else if (this.Marktype == MarkType.Augmentation_Dot)
				this.ParentBar.RefreshDotVisibility_Request(beat);
			// A barline or time signature in a header/footer section asks for a section UI update
			// once the current safe action has finished, rather than right away.
			if ((SymbolAndEnumMethods.IsBarline(Marktype) || Marktype == MarkType.TimeSig) && ParentBar.parentVoice.ParentMuso.ParentSection.SectionType == SectionType.HdAndFt )
				ParentBar.RequestActionOnSafeActionCompleted(SafeActionTasks.UpdateSectionUI, null);
		}

		/// <summary>
		/// Runs only when the clef at this point changes how key signatures read compared with the
		/// previous clef. A copy of the previous key signature is added at the next legal position
		/// unless one is already there, or the previous one is of type NoClef. Nothing is added
		/// when that position falls past the last bar.
		/// </summary>
		public void Clef_GenerateKS() {
			Mark prevClef = ParentBar.GetPrevClef(beat, this, false);
			if (prevClef != null && !KeySignature.ClefsAreFunctionallyEquivalentForKS(this, prevClef)) {
				KeySignature prevKS = ParentBar.GetPrevKS(this);
				if (prevKS != null && !Clef_KSBelongsToThisClef(prevKS) && prevKS.KSType != KeySigType.NoClef) {
					Clef_GetNextLegalPositionOfKS(out float timing, out Bar inThisBar);
					if (inThisBar != null) {
						KeySignature ks = new KeySignature(timing, prevKS.KSType, inThisBar.GetSession());
						// Adds the new key signature through the bar so that pitches are kept,
						// using the document's setting for whether rests move too.
						inThisBar.AddKSAndRetainPitches(ks, ParentBar.GetParentDocument().S.retainPitches_AlsoMoveRests, false); } } } }
		/// <summary>
		/// A clef whose beat plus the fixed offset equals the bar's end puts the key signature at
		/// beat 0.2 of the next bar; with no next bar it returns a null bar and NaN. Otherwise the
		/// same bar is used, at beat 0.2 when the clef is at or before beat 1, else at the clef's
		/// own beat. Example: clef at 0.1 gives 0.2, and clef at 3 gives 3.
		/// </summary>
		private void Clef_GetNextLegalPositionOfKS(out float timing, out Bar bar) {
			if ((beat + 0.0011000001f).BeatEquals(ParentBar.TimeSig.EndOfBar)) {
				if (ParentBar.NextBar == null) {
					bar = null;
					timing = float.NaN; }
				else {
					bar = ParentBar.NextBar;
					timing = 0.2f; } }
			else {
				bar = ParentBar;
				timing = beat.BeatSmallerThanOrEqual(1) ? 0.2f : beat; }
		}
		/// <summary> Return true if prevKS is meant to be in the same spot as this Clef.  False means that KS is either in a later bar, or has a later beat. </summary>
		private bool Clef_KSBelongsToThisClef(KeySignature prevKS) {
			// Uses the same position rule as Clef_GenerateKS, so both agree on where the clef's
			// key signature belongs.
			Clef_GetNextLegalPositionOfKS(out float timing, out Bar bar);
			return prevKS.ParentBar == bar && prevKS.beat.BeatEquals(timing); }

		internal override void OnRemoveFromParentBarCompleted(Bar oldParent) {
			// Mirrors the add hook but works on oldParent, which is passed in because the mark has
			// already left that bar. The clef notification passes true as its first flag here.
			base.OnRemoveFromParentBarCompleted(oldParent);
			if (SymbolAndEnumMethods.IsClef(this._markType))
				oldParent.KeySigManager.NotifyClefAddedChangedOrRemoved(this, true, false, beat);
			else if (SymbolAndEnumMethods.IsAccidental(_markType))
				oldParent.NotifyAccidentalRemoved(this);
			else if (_markType == MarkType.TimeSig) {
				Mark prev = oldParent.MyMarks.Marks.LastOrDefault(a => a is KeySignature && a.beat.BeatSmallerThanOrEqual(beat));
				if (prev != null)
					prev.SetAOI(UpdateType.All);  } //2020-06-20:  necessary for local KS spacing
			else if (this.Marktype == MarkType.Augmentation_Dot)
				oldParent.RefreshDotVisibility_Request(beat);
		}

		internal override void SetGraceNoteOrder(byte val, bool setDeps) {
			// BarLine_Standard takes a different priority at grace size (-27 instead of -499), so
			// the auto-arrange parameters are rebuilt only when the grace-size state flips.
			bool old = this.IsGraceNoteSize;
			base.SetGraceNoteOrder(val, setDeps);
			if (IsGraceNoteSize != old)
				SetAutoArrangeParams(this);
		}

		public override void SetAutoArrangeDir(AutoArrangeDirection value, UpdateType ut) {
			base.SetAutoArrangeDir(value, ut);
			// Line limits depend on direction only for types the voice keeps off the stave, so
			// those are recomputed right away. SetAutoArrangeDirAndMaxMinLines recomputes them
			// again after calling this.
			if (ParentBar != null && ParentBar.parentVoice != null && this.ParentBar.parentVoice.settings.GetKeepOffStave(Marktype))
				SetMinAndMaxLines(this, ParentBar.parentVoice.settings);
		}

		internal override void OnBeatChanged(float old, UpdateType u) {
			base.OnBeatChanged(old, u);
			if (ParentBar != null) {
				// After a beat move, the bar removes doubled-up marks, and a clef reports the move
				// together with its old beat.
				ParentBar.RemoveDoubleUps(this);
				if (SymbolAndEnumMethods.IsClef(Marktype) && ParentBar != null)
					ParentBar.KeySigManager.NotifyClefAddedChangedOrRemoved(this, false, true, old); } }

		/// <summary>
		/// Replaces the parent list rather than adding to it.
		/// </summary>
		public override void AddParentNotes(MusObj[] parentNotes, bool copyParentsStemDir) {
			SetParents(parentNotes, copyParentsStemDir);
		}

		public void SetParents(MusObj newParents,  bool copyParentsStemDir) {
			SetParents(new MusObj[]{newParents}, copyParentsStemDir);
		}
		/// <summary>
		/// Drops every old link first. Null entries are kept in the array but not registered. Only
		/// the first non-null parent receives copyParentsStemDir, so at most one parent's stem
		/// direction is copied. A null array leaves the mark with no parents.
		/// </summary>
		public void SetParents(MusObj[] newParents, bool copyParentsStemDir) {
			RemoveParents();
			if (newParents != null) {
				parents = newParents;
				for (int i = 0; i < newParents.Length; i++) {
					if (newParents[i] != null) {
						newParents[i].AddAOIDependent(this, copyParentsStemDir, true);
						copyParentsStemDir = false; } } } }

		/// <summary>
		/// Unregisters the mark from each parent, empties the array and clears the base single
		/// parent as well.
		/// </summary>
		public void RemoveParents() {
			foreach (MusObj parent in parents)
				if (parent != null)
					parent.RemoveAOIDependent(this, false);
			parents = null;
			RemoveParent();
		}
		public void RemoveParents_RemoveOnlyOneParent(MusObj par2Remove, bool copyRemainingParentsStemDir) {
			// Removes every entry equal to par2Remove. The rest are re-linked through SetParents,
			// so they are unregistered and registered again.
			MusObj[] newPars = parents.Where(a => a != par2Remove).ToArray();
			SetParents(newPars, copyRemainingParentsStemDir);
		}

		public IMusObjPlaceHolder[] GetParents() { return parents.Select(a => (IMusObjPlaceHolder)a).ToArray(); }

		public override void Dispose() {
			// The flag is set first so that the parents setter inside RemoveParents skips SetAOI.
			this._isDisposed = true;
			RemoveParents();
			MarkTypeChanged = null;
			base.Dispose();
		}

		/// <summary>
		/// Uses the mark's current arrange direction.
		/// </summary>
		public bool IsStandalone_BeatShifted() { return IsStandalone_BeatShifted(this._markType, this.beat, AutoArrangeDir); }

		/// <summary>
		/// For a mark not yet in a bar: the direction comes from the given settings instead of
		/// ParentBar.
		/// </summary>
		public bool IsStandalone_BeatShifted_B4AddToParent(VoiceSettings vs, MusoSettings ms) { return IsStandalone_BeatShifted(_markType, StemDirection, beat, vs, ms); }
		public static bool IsStandalone_BeatShifted(MarkType mt, StemDirection sd, float beat, VoiceSettings vs, MusoSettings ms) {
			var aad = GetDefaultAAD(mt, sd, vs, ms);
			return IsStandalone_BeatShifted(mt, beat, aad); }
		public static bool IsStandalone_BeatShifted(MarkType mt, float beat, AutoArrangeDirection aad) {
			// Only standalone types on or split across the staff are shifted, and only at or after
			// beat 1 once the offset is added. Fermatas, bow slurs and barlines are never shifted, nor
			// lyric dashes, made on their syllable's own beat (Automation.DashBetweenTextMarks_OneVoiceOnly).
			if (SymbolAndEnumMethods.IsStandalone(mt) && (aad == AutoArrangeDirection.OnStaff_Horiz || aad == AutoArrangeDirection.Split || aad == AutoArrangeDirection.OnStaff))
			{
				// Example: a standalone on-staff mark at beat 0.5 reaches 0.5011, below 1, so it
				// is not shifted; at beat 2 it reaches 2.0011 and is shifted unless it is a
				// barline.
				if ((beat + 0.0011000001f).BeatLargerThanOrEqual(1) && mt != MarkType.Fermata && mt != MarkType.LegatoBowSlur && mt != MarkType.TextMarkDash)
					return !SymbolAndEnumMethods.IsBarline(mt);
			}
			return false;
		}

		protected override CopyRule GetCopyRule_Override() {
			// Chooses the copy rule by mark type; any type not listed falls to Strict.
			switch (Marktype) {
				case MarkType.Shifter_Jump: return CopyRule.Strict;
				case MarkType.TimeSig: return CopyRule.Strict;
				case MarkType.Augmentation_Dot: return CopyRule.Strict;
				case MarkType.HiHatOpen: case MarkType.HiHatHalfOpen: case MarkType.HiHatClose:
					return CopyRule.NotesOnly;
				case MarkType.Accidental_DoubleFlat: return CopyRule.SameBeat;
				// A vertical line is copied strictly when its leftmost parent is a grace notehead,
				// and by same beat otherwise.
				case MarkType.VerticalLine: if (GetParent_LeftMost() is Notehead_Grace) { return CopyRule.Strict; } else { return CopyRule.SameBeat; }
				case MarkType.Accidental_Flat: case MarkType.Accidental_Natural: case MarkType.Accidental_Quarter: case MarkType.Accidental_Sharp:
				case MarkType.Accidental_MirroredFlat: case MarkType.Accidental_MirroredFlat_Frenchified:
				case MarkType.Accidental_SharpSharp: case MarkType.Accidental_QuarterToneFlatLow:
					return CopyRule.Similar;
				case MarkType.BarLine_Standard: return CopyRule.Strict;
				case MarkType.Mark0: case MarkType.ScaleOffA: case MarkType.ScaleOffAHigh2: case MarkType.ScaleOffALow2: case MarkType.ScaleOffBLow: case MarkType.ScaleOffGLow3:
				case MarkType.Fermata_Dot: case MarkType.Semicolon: case MarkType.WIGGLY_GLISS:
				case MarkType.AttackPlateau7_: case MarkType.AttackPlateau6_: case MarkType.AttackPlateau5_: case MarkType.AttackPlateau4_: case MarkType.AttackPlateau3_:
					return CopyRule.Similar;
				case MarkType.Arpeggiate: case MarkType.Arpeggiate_Down:
				case MarkType.Bend_QuarterTone: case MarkType.Bend_Half: case MarkType.BendAndRelease:
				case MarkType.Bend_Whole: case MarkType.Bend_ThreeQuarterTone:
					return CopyRule.NotesOnly;
				case MarkType.CrescendoBegin_: case MarkType.DecrescendoBegin_:
				case MarkType.StopLetRing:
					return CopyRule.Strict;
				case MarkType.CrescendoArrowheadEnd_: case MarkType.DecrescendoArrowheadEnd_:
				case MarkType.CrescendoArrowEnd_Noarrowhead: case MarkType.DecrescendoArrowEnd_Noarrowhead:
					return CopyRule.NotesOnly;
				case MarkType.Fermata: return CopyRule.Similar;
				case MarkType.Pedal: return CopyRule.Similar;
				case MarkType.Pedal_Release: return CopyRule.Similar;
				case MarkType.StickingL: case MarkType.TrillOn: return CopyRule.NotesOnly;
				case MarkType.Shifter_UpUp8: case MarkType.Shifter_DownDown8: case MarkType.Shifter_Up8: case MarkType.Shifter_Down8:
					return CopyRule.NotesOnly;
				case MarkType.Shifter_UpDown8: case MarkType.Shifter_UpDown8_BlackDashed: return CopyRule.Loose;
				case MarkType.Label_DalSegno: case MarkType.Label_DalSegnoFine: return CopyRule.NotesOnly;
				case MarkType.Shifter_UpUp8_Dashed: case MarkType.Shifter_DownDown8_Dashed: case MarkType.Shifter_UpDown8_RetainPitchClass:
				case MarkType.Shifter_UpDown8_IndigoDashed: case MarkType.Shifter_DownUp8:
					return CopyRule.Strict;
				case MarkType.Pedal_ClearedByEnd: return CopyRule.Similar;
				case MarkType.PullOff: case MarkType.HammerON: case MarkType.Slide: return CopyRule.NotesOnly;
				case MarkType.HideFromWeb: case MarkType.ShowOnWeb: return CopyRule.Strict;
				case MarkType.Label_ToCoda: case MarkType.Label_Coda: return CopyRule.Strict;
				case MarkType.Label_DaCapoFine: case MarkType.Label_PlayFromCoda: return CopyRule.Strict;
				case MarkType.WIGGLY_GLISS_UP: case MarkType.WIGGLY_GLISS_DOWN: case MarkType.DS_AlCodaOpt:
					return CopyRule.Strict;
				case MarkType.Label_PlayOptional: case MarkType.Label_FineOptional: case MarkType.Label_PlayOnceOnly:
					return CopyRule.Similar;
				case MarkType.ScaleOffDLow: case MarkType.ScaleOffDHigh: return CopyRule.Similar;
				case MarkType.LegatoBowSlur: return CopyRule.Loose;
				default: return CopyRule.Strict; } }

		/// <summary>
		/// Ignore returns true without looking at the parents; otherwise the outermost parents in
		/// score order are tested.
		/// </summary>
		public bool IsATechnicalTie(Strictness rule) {
			if (rule == Strictness.Ignore)
				return true;
			MusObj l, r;
			GetParents_LeftAndRightMost(out l, out r);
			return TechnicallyTied_AssumesTieMarkExists(l, r, rule); }
		public static bool TechnicallyTied_AssumesTieMarkExists(MusObj parL, MusObj parR, Strictness rule) {
			if (rule == Strictness.Ignore) return true;
			// Swaps so that parL is the earlier note: the later bar number, or the later beat
			// within the same bar, goes right. Both parents need a ParentBar.
			if (parL.ParentBar.BarNumber > parR.ParentBar.BarNumber || (parL.ParentBar == parR.ParentBar && GenMethods.BeatLargerThan(parL.beat, parR.beat))) { var x = parL; parL = parR; parR = x; }
			if (!(parL is Notehead) || !(parR is Notehead)) return false;
			bool fwdBack;
			// Inside one bar the tie can hold. Across bars it holds only if the left bar's right
			// barline is not a forward or backward repeat.
			if (parL.ParentBar == parR.ParentBar)
				fwdBack = true;
			else
				fwdBack = !SymbolAndEnumMethods.BarlineRepeatsForwardOrBackward(parL.ParentBar.GetRightBarline_WPFSafe().Marktype);
			// The right note must carry no accidental mark. Lax then checks pitch alone. The
			// stricter rules also require that no other note in either bar shares that note's line
			// and beat, and that parR is among the next notes, rests or grace notes after parL's
			// beat.
			if (fwdBack && parR.AOIDeps_Marks.All( a => !SymbolAndEnumMethods.IsAccidental(a.Marktype))) {
				if (rule == Strictness.Lax || (!parL.ParentBar.MyNotes.Notes.Where(a => a.line==parL.line && a != parL && a.beat.BeatEquals(parL.beat)).Any() &&
					!parR.ParentBar.MyNotes.Notes.Where(a => a.line == parR.line && a != parR && a.beat.BeatEquals(parR.beat)).Any() &&
					parL.ParentBar.GetNextNoteRestOrGraceNotes(parL.beat).Contains(parR) ) )
						return PitchMethods.PitchesMatch_Ties(parL, parR); }
			return false; }

		/// <summary>
		/// The voice's arrange settings changed: the direction and line limits are worked out again
		/// from them.
		/// </summary>
		public void NotifyVoiceSettingsChanged(VoiceSettings vs) {
			// Rebuilds the direction and line limits with the new voice settings and the score
			// settings from ParentBar.
			SetAutoArrangeDirAndMaxMinLines(this, vs, ParentBar.parentVoice.ParentMuso.Settings);
		}

		/// <summary>
		/// A standalone mark (one no note carries) whose beat lies beyond the end of its bar, as
		/// after the bar was shortened.
		/// </summary>
		public bool EventMarkCannotBeLocatedWithinThisBar {
			// Needs ParentBar for the bar's end.
			get { return Marktype.IsStandalone() && GenMethods.BeatLargerThan(beat, ParentBar.TimeSig.EndOfBar); }
		}

		/// <summary>
		/// Takes the settings from the mark's bar, so the mark must already be in one.
		/// </summary>
		public static void SetAutoArrangeDirAndMaxMinLines(Mark m) { SetAutoArrangeDirAndMaxMinLines(m, m.ParentBar.parentVoice.settings, m.ParentBar.parentVoice.ParentMuso.Settings); }
		public static void SetAutoArrangeDirAndMaxMinLines(Mark m, VoiceSettings vs, MusoSettings ms) {
			var aad = GetDefaultAAD(m.Marktype, m.StemDirection, vs, ms);
			// Stubs, except barlines, always take the Split direction, whatever the settings say.
			if (m.IsStubObject && !SymbolAndEnumMethods.IsBarline(m.Marktype))
				m.SetAutoArrangeDir(AutoArrangeDirection.Split);
			else
				m.SetAutoArrangeDir(aad);
			SetMinAndMaxLines(m, vs);
		}

		private static void SetMinAndMaxLines(Mark m, VoiceSettings vs) {
			// Writes the limits straight into the fields so that both are set together before any
			// clamping.
			vs.GetMarkMinAndMaxLines(m.Marktype, m.AutoArrangeDir, out sbyte minLine, out sbyte maxLine);
			m. _maxLine = maxLine;
			m._minLine = minLine;
			if (m.line < minLine || m.line > maxLine)
				m.SetLine(m.line, false, false, UpdateType.None);
			m.SetAOI();
		}

		public static void SetAutoArrangeParams(Mark m) {
			// Every mark starts out moving for overlaps with notes, rests, marks, stems, tails,
			// text and grace notes on both axes; the cases below override this per type.
			MusObjType type_def = MusObjType.Note | MusObjType.Rest | MusObjType.Mark | MusObjType.Stem | MusObjType.Tail | MusObjType.Text | MusObjType.GraceNote;
			m.AutoArrangeMoveIfOverlapType_Vertical = type_def;
			m.AutoArrangeMoveIfOverlapType_Horiz = type_def;
			// The reduced horizontal set leaves out attack plateaus and the F-or-8-and-hyphen
			// type. It is used by hairpin ends, augmentation dots and the dashed or pitch-class
			// shifters.
			MusObjType argSelfType_X = type_def & ~MusObjType.AttackPlateue & ~MusObjType.FOr8AndHyphen;

			switch (m.Marktype) {
				//in order of priority
				case MarkType.Shifter_Jump: m.AutoArrangePriority = 112; break;
				case MarkType.StopLetRing: case MarkType.LyricalDash: m.AutoArrangePriority = 122; break;
				case MarkType.StickingL: case MarkType.TrillOn:
					m.AutoArrangePriority = 52; break;
				case MarkType.Shifter_UpUp8: m.AutoArrangePriority = -(15 + 7); break;
				case MarkType.Shifter_DownDown8: m.AutoArrangePriority = -(15 + 8); break;
				case MarkType.Shifter_Up8: m.AutoArrangePriority = -(15 + 9); break;
				case MarkType.Shifter_Down8: m.AutoArrangePriority = -(15 + 10); break;
				case MarkType.Shifter_UpDown8_BlackDashed: m.AutoArrangePriority = 71; break;
				case MarkType.Shifter_UpDown8: m.AutoArrangePriority = 70; break;
				case MarkType.Label_DalSegnoFine: m.AutoArrangePriority = 31; break;
				case MarkType.Label_DalSegno: m.AutoArrangePriority = 30; break;
				case MarkType.Arpeggiate: m.AutoArrangePriority = 18; break;
				case MarkType.DynamicMark_p: case MarkType.DynamicMark_mf: case MarkType.DynamicMark_f: case MarkType.DynamicMark_ff: m.AutoArrangePriority = 18; break;
				case MarkType.Arpeggiate_Down: m.AutoArrangePriority = 20; break;
				case MarkType.CrescendoBegin_: case MarkType.DecrescendoBegin_:
					m.AutoArrangePriority = 250; break;
				case MarkType.CrescendoArrowheadEnd_: case MarkType.DecrescendoArrowheadEnd_:
					m.AutoArrangePriority = 1; m.AutoArrangeMoveIfOverlapType_Horiz = argSelfType_X; break;
				case MarkType.CrescendoArrowEnd_Noarrowhead: case MarkType.DecrescendoArrowEnd_Noarrowhead:
					m.AutoArrangePriority = 2; m.AutoArrangeMoveIfOverlapType_Horiz = argSelfType_X;  break;
				case MarkType.TimeSig:
					// A stub time signature gets 401 instead of 0; since IsStubObject is read
					// here, it must be set before the type is assigned.
					if (m.IsStubObject)
						m.AutoArrangePriority = 401;
					else
						m.AutoArrangePriority = 0;
					break;
				case MarkType.BendAndRelease: m.AutoArrangePriority = 19; break;
				case MarkType.Bend_ThreeQuarterTone: m.AutoArrangePriority = 11; break;
				case MarkType.Bend_Half: m.AutoArrangePriority = 16; break;
				case MarkType.Bend_QuarterTone: m.AutoArrangePriority = 15; break;
				case MarkType.Bend_Whole: m.AutoArrangePriority = 17; break;
				case MarkType.Pedal: m.AutoArrangePriority = 41; break;
				case MarkType.Pedal_Release: m.AutoArrangePriority = 40; break;
				case MarkType.Fermata: m.AutoArrangePriority = 56; break;
				case MarkType.Augmentation_Dot: m.AutoArrangePriority = 3; m.AutoArrangeMoveIfOverlapType_Horiz = argSelfType_X; break;
				case MarkType.Label_ToCoda: case MarkType.Label_Coda: m.AutoArrangePriority = 60; break;
				case MarkType.Label_DaCapoFine: case MarkType.Label_PlayFromCoda: m.AutoArrangePriority = 61; break;
				case MarkType.HiHatOpen: case MarkType.HiHatHalfOpen: case MarkType.HiHatClose:
					m.AutoArrangePriority = 10;  break;
				// Accidentals, the double flat, standard barlines and wiggly glissando arrows get
				// empty overlap sets on both axes.
				case MarkType.Accidental_DoubleFlat:
					m.AutoArrangePriority = -15;
					m.AutoArrangeMoveIfOverlapType_Vertical = MusObjType.Empty;
					m.AutoArrangeMoveIfOverlapType_Horiz = MusObjType.Empty; break;
				case MarkType.VerticalLine:  m.AutoArrangePriority = 51; 
					m.AutoArrangeMoveIfOverlapType_Vertical = type_def;
					m.AutoArrangeMoveIfOverlapType_Horiz = MusObjType.Empty;  break;
				case MarkType.Accidental_Flat: case MarkType.Accidental_Natural: case MarkType.Accidental_Quarter: case MarkType.Accidental_Sharp:
				case MarkType.Accidental_MirroredFlat: case MarkType.Accidental_MirroredFlat_Frenchified:
				case MarkType.Accidental_SharpSharp: case MarkType.Accidental_QuarterToneFlatLow:
					m.AutoArrangePriority = -1000;
					m.AutoArrangeMoveIfOverlapType_Vertical = MusObjType.Empty;
					m.AutoArrangeMoveIfOverlapType_Horiz = MusObjType.Empty; break;
				case MarkType.BarLine_Standard:
					// Depends on grace size; SetGraceNoteOrder re-runs this method when that state
					// changes.
					if (m.IsGraceNoteSize)
						m.AutoArrangePriority = -27;
					else
						m.AutoArrangePriority = -499;
					m.AutoArrangeMoveIfOverlapType_Vertical = MusObjType.Empty;
					m.AutoArrangeMoveIfOverlapType_Horiz = MusObjType.Empty;
					break;
				case MarkType.Mark0: case MarkType.ScaleOffA: case MarkType.ScaleOffAHigh2: case MarkType.ScaleOffALow2: case MarkType.ScaleOffBLow: case MarkType.ScaleOffGLow3:
				case MarkType.Fermata_Dot: case MarkType.Semicolon: case MarkType.WIGGLY_GLISS:
				case MarkType.AttackPlateau7_: case MarkType.AttackPlateau6_: case MarkType.AttackPlateau5_: case MarkType.AttackPlateau4_: case MarkType.AttackPlateau3_:
					m.AutoArrangePriority = 43; break;
				case MarkType.Shifter_UpDown8_RetainPitchClass: m.AutoArrangePriority = 4;  m.AutoArrangeMoveIfOverlapType_Horiz = argSelfType_X; break;
				case MarkType.Shifter_UpDown8_IndigoDashed: m.AutoArrangePriority = 4; m.AutoArrangeMoveIfOverlapType_Horiz = argSelfType_X;  break;
				case MarkType.Shifter_DownUp8: m.AutoArrangePriority = 4; m.AutoArrangeMoveIfOverlapType_Horiz = argSelfType_X;  break;
				case MarkType.Shifter_UpUp8_Dashed: m.AutoArrangePriority = 4; m.AutoArrangeMoveIfOverlapType_Horiz = argSelfType_X; break;
				case MarkType.Shifter_DownDown8_Dashed: m.AutoArrangePriority = 4; m.AutoArrangeMoveIfOverlapType_Horiz = argSelfType_X; break;
				case MarkType.Pedal_ClearedByEnd: if (m.IsStubObject)
						m.AutoArrangePriority = 400;
					else
						m.AutoArrangePriority = 42;
					break;
				case MarkType.HammerON: m.AutoArrangePriority = 25; break;
				case MarkType.PullOff: m.AutoArrangePriority = 26; break;
				case MarkType.Slide: m.AutoArrangePriority = 27; break;
				case MarkType.HideFromWeb: case MarkType.ShowOnWeb:
					// The web visibility marks take the largest short value.
					m.AutoArrangePriority = short.MaxValue; break;
				case MarkType.DS_AlCodaOpt: m.AutoArrangePriority = 57; break;
				case MarkType.WIGGLY_GLISS_UP: case MarkType.WIGGLY_GLISS_DOWN:
					m.AutoArrangePriority = 58;
					m.AutoArrangeMoveIfOverlapType_Vertical = MusObjType.Empty;
					m.AutoArrangeMoveIfOverlapType_Horiz = MusObjType.Empty; break;
				case MarkType.Label_PlayOptional: case MarkType.Label_FineOptional: m.AutoArrangePriority = 301; break;
				case MarkType.Label_PlayOnceOnly: m.AutoArrangePriority = 300; break;
				case MarkType.ScaleOffDHigh: m.AutoArrangePriority = 80; break;
				case MarkType.ScaleOffDLow: m.AutoArrangePriority = 81; break;
				case MarkType.LegatoBowSlur: m.AutoArrangePriority = 370; break;
				default:
					// Any mark type without a case here throws; the Marktype setter calls this
					// method, so a new type needs a case before it can be assigned.
					throw new NotSupportedException("MarkType type not supported in this version");
			}
		}

		public static void SetAlignWithSameType(Mark m) {
			switch (m.Marktype) {
				// Only hairpin starts, hi-hat marks and sticking marks line up with neighbouring
				// marks of the same type.
				case MarkType.DecrescendoBegin_: case MarkType.CrescendoBegin_: case MarkType.HiHatOpen: case MarkType.HiHatHalfOpen: case MarkType.HiHatClose: case MarkType.StickingL: case MarkType.TrillOn: m.AlignWithSameType = true; break;
				default: m.AlignWithSameType = false;break; } }

		public static bool MarkTypesAreRelated(Mark m1, Mark m2) { return SymbolAndEnumMethods.MarkTypesAreRelated(m1.Marktype, m2.Marktype); }

		/// <summary>
		/// Static default direction per mark type. Unlisted types fall back to AtStaffButOffStem
		/// under drum rules and to AtStaff otherwise, so this method never throws.
		/// </summary>
		public static ArrangeDirection_Mark MarkType2AutoArrangeDir_Default(MarkType mt, bool useDrumRules) {
			ArrangeDirection_Mark return_value;
			switch (mt) {
				case MarkType.Shifter_UpUp8: case MarkType.Shifter_DownDown8: case MarkType.Shifter_Up8: case MarkType.Shifter_Down8:
					return_value = ArrangeDirection_Mark.DefaultAtStaff_Horiz; break;
				case MarkType.Accidental_DoubleFlat: case MarkType.VerticalLine:
					return_value = ArrangeDirection_Mark.DefaultAtStaff_Horiz; break;
				case MarkType.Label_DalSegno: case MarkType.Label_DalSegnoFine:
					return_value = ArrangeDirection_Mark.DefaultAboveAndOffStem; break;
				case MarkType.Shifter_UpDown8: case MarkType.Shifter_UpDown8_BlackDashed:
					return_value = ArrangeDirection_Mark.DefaultBelowAndOffStem; break;
				case MarkType.CrescendoBegin_: case MarkType.DecrescendoBegin_:
					return_value = ArrangeDirection_Mark.DefaultBelowAndOffStem; break;
				case MarkType.CrescendoArrowheadEnd_: case MarkType.CrescendoArrowEnd_Noarrowhead:
					return_value = ArrangeDirection_Mark.DefaultBelow_Horiz; break;
				case MarkType.DecrescendoArrowheadEnd_: case MarkType.DecrescendoArrowEnd_Noarrowhead:
					return_value = ArrangeDirection_Mark.DefaultAbove_Horiz; break;
				case MarkType.TimeSig:
					return_value = ArrangeDirection_Mark.DefaultAtStaff_Horiz; break;
				case MarkType.Augmentation_Dot:
					return_value = ArrangeDirection_Mark.DefaultAbove_Horiz; break;
				case MarkType.Label_Coda:
					return_value = ArrangeDirection_Mark.DefaultBelowAndOffStem; break;
				case MarkType.Label_ToCoda:
					return_value = ArrangeDirection_Mark.DefaultAboveAndOffStem; break;
				case MarkType.Label_PlayFromCoda:
					return_value = ArrangeDirection_Mark.DefaultBelowAndOffStem; break;
				case MarkType.Label_DaCapoFine:
					return_value = ArrangeDirection_Mark.DefaultAboveAndOffStem; break;
				case MarkType.Accidental_Flat: case MarkType.Accidental_Natural: case MarkType.Accidental_Quarter: case MarkType.Accidental_Sharp:
				case MarkType.Accidental_MirroredFlat: case MarkType.Accidental_MirroredFlat_Frenchified:
				case MarkType.Accidental_SharpSharp: case MarkType.Accidental_QuarterToneFlatLow:
					return_value = ArrangeDirection_Mark.DefaultAtStaff_Horiz; break;
				case MarkType.BarLine_Standard:
					return_value = ArrangeDirection_Mark.DefaultAtStaff_Horiz; break;
				case MarkType.Mark0: case MarkType.ScaleOffA: case MarkType.ScaleOffAHigh2: case MarkType.ScaleOffALow2: case MarkType.ScaleOffBLow: case MarkType.ScaleOffGLow3:
				case MarkType.Fermata_Dot: case MarkType.Semicolon: case MarkType.WIGGLY_GLISS:
				case MarkType.AttackPlateau7_: case MarkType.AttackPlateau6_: case MarkType.AttackPlateau5_: case MarkType.AttackPlateau4_: case MarkType.AttackPlateau3_:
				case MarkType.Pedal_ClearedByEnd:
					return_value = ArrangeDirection_Mark.DefaultBelow_Horiz; break;
				case MarkType.Pedal: return_value = ArrangeDirection_Mark.DefaultBelow_Horiz; break;
				case MarkType.Pedal_Release: return_value = ArrangeDirection_Mark.DefaultBelow_Horiz; break;
				case MarkType.Fermata: return_value = ArrangeDirection_Mark.DefaultAboveAndOffStem; break;
				case MarkType.Shifter_UpUp8_Dashed: case MarkType.Shifter_DownDown8_Dashed: case MarkType.Shifter_UpDown8_RetainPitchClass:
				case MarkType.Shifter_UpDown8_IndigoDashed: case MarkType.Shifter_DownUp8:
					return_value = ArrangeDirection_Mark.DefaultBelow_Horiz; break;
				case MarkType.HideFromWeb: case MarkType.ShowOnWeb:
					return_value = ArrangeDirection_Mark.DefaultAboveAndOffStem; break;
				case MarkType.DS_AlCodaOpt: return_value = ArrangeDirection_Mark.DefaultAtStaff_Horiz; break;
				case MarkType.WIGGLY_GLISS_UP: case MarkType.WIGGLY_GLISS_DOWN: return_value = ArrangeDirection_Mark.DefaultAtStaff_Horiz; break;
				case MarkType.Label_PlayOptional: case MarkType.Label_FineOptional: case MarkType.Label_PlayOnceOnly:
					return_value = ArrangeDirection_Mark.DefaultAboveAndOffStem; break;
				case MarkType.ScaleOffDLow: case MarkType.ScaleOffDHigh:
					return_value = ArrangeDirection_Mark.DefaultAboveAndOffStem; break;
				case MarkType.Shifter_Jump: case MarkType.StopLetRing:
					return_value = ArrangeDirection_Mark.DefaultAtStaffButOffStem; break;
				case MarkType.LegatoBowSlur: return_value = ArrangeDirection_Mark.DefaultAboveAndOffStem; break;
				default:
					if (useDrumRules)
						return_value = ArrangeDirection_Mark.DefaultAtStaffButOffStem;
					else
						return_value = ArrangeDirection_Mark.DefaultAtStaff;
					break;
			}
			return return_value;
		}

		/// <remarks> Note that the FIRST value of enum is highest. </remarks>
		public static sbyte MarkType2Line_Default(MarkType readMarkType, AutoArrangeDirection aad) {
			sbyte readlinenumberhigh;
			if (SymbolAndEnumMethods.IsGenericAutoA(readMarkType)) {
				if (aad == AutoArrangeDirection.BelowAndOffStem) readlinenumberhigh = 0;
				else readlinenumberhigh = 11; }
			else
				switch (readMarkType) {
				case MarkType.CrescendoBegin_:
				case MarkType.DecrescendoBegin_:
					if (aad == AutoArrangeDirection.AboveAndOffStem) readlinenumberhigh = 11;
					else readlinenumberhigh = -1;
					break;
				case MarkType.StickingL: case MarkType.TrillOn:
					if (aad == AutoArrangeDirection.AboveAndOffStem) readlinenumberhigh = 11; else readlinenumberhigh = 0;
					break;
				case MarkType.Pedal: readlinenumberhigh = -1; break;
				case MarkType.Label_PlayOptional: case MarkType.Label_FineOptional: case MarkType.Label_PlayOnceOnly:
					readlinenumberhigh = -1; break;
				case MarkType.Label_DalSegnoFine: case MarkType.Label_DalSegno:
					readlinenumberhigh = 0; break;
				case MarkType.Shifter_UpDown8_BlackDashed: readlinenumberhigh = 11; break;
				case MarkType.Shifter_UpDown8: readlinenumberhigh = 11; break;
				case MarkType.Pedal_Release: readlinenumberhigh = 1; break;
				case MarkType.Fermata:
					if (aad == AutoArrangeDirection.AboveAndOffStem) readlinenumberhigh = 11; else readlinenumberhigh = 0;
					break;
				case MarkType.TimeSig: readlinenumberhigh = 5; break;
				// A key signature starts on its default line (KeySignature.GetDefaultLine); the key
				// signature picker's viewer asks for it here.
				case MarkType.KeySignature: readlinenumberhigh = 0; break;
				case MarkType.HiHatOpen: case MarkType.HiHatHalfOpen: case MarkType.HiHatClose:
				case MarkType.Arpeggiate:
					if (aad == AutoArrangeDirection.AboveAndOffStem) readlinenumberhigh = 11; else readlinenumberhigh = 0;
					break;
				case MarkType.Label_Coda: case MarkType.Label_PlayFromCoda:
					readlinenumberhigh = 10; break;
				case MarkType.Label_ToCoda: case MarkType.Label_DaCapoFine:
					readlinenumberhigh = 0; break;
				case MarkType.Accidental_Flat: case MarkType.Accidental_Natural: case MarkType.Accidental_Quarter: case MarkType.Accidental_Sharp:
				case MarkType.Accidental_MirroredFlat: case MarkType.Accidental_MirroredFlat_Frenchified:
				case MarkType.Accidental_SharpSharp: case MarkType.Accidental_QuarterToneFlatLow:
					readlinenumberhigh = 1; break;
				case MarkType.BarLine_Standard: readlinenumberhigh = -1; break;
				case MarkType.Mark0: readlinenumberhigh = 5; break;
				case MarkType.ScaleOffA:
				case MarkType.ScaleOffAHigh2:
				case MarkType.ScaleOffALow2:
				case MarkType.ScaleOffBLow:
				case MarkType.ScaleOffGLow3:
					readlinenumberhigh = 3; break;
				case MarkType.Fermata_Dot: readlinenumberhigh = 5; break;
				case MarkType.Semicolon: readlinenumberhigh = 5; break;
				case MarkType.WIGGLY_GLISS: readlinenumberhigh = 5; break;
				case MarkType.AttackPlateau7_: case MarkType.AttackPlateau6_: case MarkType.AttackPlateau5_: case MarkType.AttackPlateau4_: case MarkType.AttackPlateau3_:
					readlinenumberhigh = 7; break;
				case MarkType.CrescendoArrowheadEnd_: case MarkType.CrescendoArrowEnd_Noarrowhead:
					readlinenumberhigh = 5; break;
				case MarkType.DecrescendoArrowheadEnd_: case MarkType.DecrescendoArrowEnd_Noarrowhead:
					readlinenumberhigh = 5; break;
				case MarkType.Augmentation_Dot:  readlinenumberhigh = 5; break;
				case MarkType.Shifter_UpUp8: readlinenumberhigh = 5; break;
				case MarkType.Shifter_DownDown8: readlinenumberhigh = 5; break;
				case MarkType.VerticalLine:  readlinenumberhigh = 0; break;
				case MarkType.Shifter_Up8: readlinenumberhigh = 5; break;
				case MarkType.Shifter_Down8: readlinenumberhigh = 5; break;
				case MarkType.HideFromWeb: case MarkType.ShowOnWeb: readlinenumberhigh = 0; break;
				case MarkType.DS_AlCodaOpt: readlinenumberhigh = 7; break;
				case MarkType.WIGGLY_GLISS_UP: readlinenumberhigh = 5; break;
				case MarkType.WIGGLY_GLISS_DOWN: readlinenumberhigh = 5; break;
				case MarkType.ScaleOffDHigh: readlinenumberhigh = -1; break;
				case MarkType.ScaleOffDLow: readlinenumberhigh = -1; break;
				case MarkType.Shifter_Jump: case MarkType.StopLetRing: case MarkType.LyricalDash: readlinenumberhigh = aad == AutoArrangeDirection.BelowAndOffStem ? (sbyte)-1 : (sbyte)11; break;
				case MarkType.LegatoBowSlur: if (aad == AutoArrangeDirection.AboveAndOffStem) readlinenumberhigh = 11; else readlinenumberhigh = -1; break;
				default:
					if (SymbolAndEnumMethods.IsAccidental(readMarkType))
						readlinenumberhigh = 5;
					else
						throw new NotSupportedException("Mark type not supported in this version"); break;
			}
			return readlinenumberhigh;
		}

		/// <summary>
		/// True only for the listed labels, wide shifters, hairpin starts, fermata, web visibility
		/// marks, optional/once labels, the D scale-off marks and the legato bow slur; every other
		/// type returns false.
		/// </summary>
		public static bool MarkType2KeepOffStave_Default(MarkType mt) {
			var return_value = false;
			switch (mt) {
				case MarkType.Label_DalSegno:
				case MarkType.Label_DalSegnoFine: return_value = true; break;
				case MarkType.Shifter_UpDown8:
				case MarkType.Shifter_UpDown8_BlackDashed: return_value = true; break;
				case MarkType.CrescendoBegin_:
				case MarkType.DecrescendoBegin_: return_value = true; break;
				case MarkType.Label_Coda: return_value = true; break;
				case MarkType.Label_ToCoda: return_value = true; break;
				case MarkType.Label_PlayFromCoda: return_value = true; break;
				case MarkType.Label_DaCapoFine: return_value = true; break;
				case MarkType.Fermata: return_value = true; break;
				case MarkType.HideFromWeb: case MarkType.ShowOnWeb:
					return_value = true; break;
				case MarkType.Label_PlayOptional: case MarkType.Label_FineOptional: case MarkType.Label_PlayOnceOnly: return_value = true; break;
				case MarkType.ScaleOffDLow: case MarkType.ScaleOffDHigh: return_value = true; break;
				case MarkType.LegatoBowSlur: return_value = true; break;
			}
			return return_value;
		}

		/// <summary>
		/// Gets the min and max line of a given mark, if the mark is on/off staff.  KeepOffStave determines behavior.
		/// </summary>
		public static bool MarkType2MinAndMaxLines(MarkType mt, bool keepOffStave, AutoArrangeDirection aad, out sbyte minLine, out sbyte maxLine) {
			// Both limits start at the full sbyte range; types with no rule and no keep-off-stave
			// setting keep it.
			minLine = minLineDefault;
			maxLine = maxLineDefault;
			bool useKeepOffStaveRule = false;
			switch (mt) {
				case MarkType.CrescendoBegin_:
				case MarkType.DecrescendoBegin_:
					// Hairpin starts ignore keepOffStave: above and off stem gives 11..127, and
					// any other direction gives -128..-1.
					if (aad == AutoArrangeDirection.AboveAndOffStem) { minLine = 11; maxLine = maxLineDefault; }
					else { maxLine = -1; minLine = minLineDefault; }
					break;
				case MarkType.Mark0: case MarkType.ScaleOffA: case MarkType.ScaleOffAHigh2: case MarkType.ScaleOffALow2: case MarkType.ScaleOffBLow: case MarkType.ScaleOffGLow3:
				case MarkType.Fermata_Dot: case MarkType.Semicolon: case MarkType.WIGGLY_GLISS:
				case MarkType.AttackPlateau7_: case MarkType.AttackPlateau6_: case MarkType.AttackPlateau5_: case MarkType.AttackPlateau4_: case MarkType.AttackPlateau3_:
				case MarkType.Pedal_ClearedByEnd:
					maxLine = 10; minLine = 0; break;
				case MarkType.Pedal: maxLine = -1; minLine = -1; break;
				case MarkType.Pedal_Release: maxLine = 1; minLine = 1; break;
				case MarkType.DS_AlCodaOpt: minLine = 7; maxLine = 7; break;
				case MarkType.WIGGLY_GLISS_UP: case MarkType.WIGGLY_GLISS_DOWN: minLine = 5; maxLine = 5; break;
				case MarkType.Label_PlayOptional: case MarkType.Label_PlayOnceOnly: case MarkType.Label_FineOptional: maxLine = -1; break;
				case MarkType.ScaleOffDLow: case MarkType.ScaleOffDHigh: maxLine = -1; break;
				case MarkType.Label_DalSegno: case MarkType.StickingL: case MarkType.TrillOn:
					// Kept off the stave above and off stem, these types start higher: 13 here and
					// 11 for pull-offs and hammer-ons. Any other combination falls through to the
					// general rule.
					if (keepOffStave && aad == AutoArrangeDirection.AboveAndOffStem) { maxLine = maxLineDefault; minLine = 13; }
					else useKeepOffStaveRule = true;
					break;
				case MarkType.PullOff: case MarkType.HammerON:
					if (keepOffStave && aad == AutoArrangeDirection.AboveAndOffStem) { maxLine = maxLineDefault; minLine = 11; }
					else useKeepOffStaveRule = true;
					break;
				default:
					useKeepOffStaveRule = true;
					break;
			}
			// General keep-off-stave rule: below and off stem caps the line at 0, and above and
			// off stem raises the floor to 10. Other directions stay unbounded. The return value
			// is always keepOffStave as passed in.
			if (useKeepOffStaveRule && keepOffStave) {
				if (aad == AutoArrangeDirection.BelowAndOffStem) { maxLine = 0; minLine = minLineDefault; }
				else if (aad == AutoArrangeDirection.AboveAndOffStem) { minLine = 10; maxLine = maxLineDefault; }
			}
			return keepOffStave;
		}

		/// <summary>
		/// Reads the count from the first text mark attached to this mark. That text must parse as
		/// an integer in the invariant culture, or int.Parse throws.
		/// </summary>
		public static int MMRGetNoBars2Skip(Mark m) { return int.Parse(m.AOIDependents_Mark.TextMarks[0].Text, CultureInfo.InvariantCulture); }
	}
}
