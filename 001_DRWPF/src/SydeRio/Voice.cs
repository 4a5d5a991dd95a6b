/*
 * Holds the ordered bars of one voice on a musician's stave, together with its defaults (line,
 * symbol, stem direction, text placement) and its VoiceSettings, and applies those settings to the
 * bars' stems, tails, tuplets and marks inside safe actions. Protobuf serialisation copies the
 * bars into Ser_Bars before writing and rebuilds the observable Bars collection after reading. The
 * hierarchical post-deserialisation passes then relink the bars (pass 0, top-down), register or
 * renew the voice UID (pass 0, bottom-up) and reapply settings (pass 2). Multi-bar marks are built
 * as one Mark_Ranging per bar over the whole range, tied to their text marks and made mutually
 * dependent. Static helpers do beat arithmetic across bars, cut durations into legal note and rest
 * lengths, and parse leading numbers from strings.
 */
using DRWPF.ControlLibrary;
using DRWPF.HighLevel;
using ProtoBuf;
using ST;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DRWPF.SydeRio
{
	/// <summary>
	/// Voices are super-containers that go on the stave and contain everything else (e.g. notes, volta brackets, text).
	/// </summary>
	[ProtoContract]
	public class Voice : SafeActionObjectDud, IDisposable, IProtoSerialisable_HeirachialPostMod_BottomUp, IProtoSerialisable_HeirachialPostMod, IDocumentComponent, IBubbleGetParent
	{
		/// <summary>
		/// A session UID: taken from GetNextUID in the constructor and in SetVoiceNumber,
		/// registered again after deserialisation, and released with DeregisterUID in Dispose.
		/// </summary>
		private int voiceNumber; //for sorting: order in which they are defined in the file
		/// <summary>
		/// Written directly by Ser_DefLine, so restoring it raises no DefaultLine_Changed; only the
		/// DefLine setter raises the event.
		/// </summary>
		private sbyte _defLine; //the default vertical position of any things created by this voice
		/// <summary>
		/// Read by DefLine4TextAndVoltaBrackets to pick between a fixed line and -1.
		/// </summary>
		private bool _textAboveStave; //only applies to text and volta brackets. defunct. controls which direction of the stave volta brackets and text marks default to.
		/// <summary>
		/// Like _defLine, changed with an event through DefSymbol and without one through
		/// Ser_DefSymbol.
		/// </summary>
		private Symbol _defSymbol;


		//CONFIG
		#region Config fields

		[ProtoMember(1)]
		public sbyte VoiceGroup;
		/// <summary>
		/// Created and attached in the constructor, and attached again in top-down pass 0 when the
		/// restore level is LocationDoc_Line or higher.
		/// </summary>
		[ProtoMember(2)]
		public VR_Voice VR_Display;
		/// <summary>
		/// Per-voice options read and written by ApplySettings_Sub, SetStemDirection and
		/// SetArrangeSettings; a null defStemDirection means stems are chosen from notehead lines.
		/// </summary>
		[ProtoMember(3)]
		public VoiceSettings settings;
		/// <summary>
		/// Has no ProtoMember, so it is not serialised and can be null;
		/// VoiceNameTextBox_NotifyEditEnd checks for that.
		/// </summary>
		public VoiceEditorControl2 VR_Editor;
		/// <summary>
		/// Starts empty in the constructor and is set to "__" at the end of a name edit when it is
		/// blank and no editor control exists.
		/// </summary>
		[ProtoMember(4)]
		public string VR_NameOfVoice_LastRecorded; //undo tracking for temporary remembering
		#endregion

		//MUSIC
		private ObservableCollection2<Bar> _bars = new ObservableCollection2<Bar>();

		/// <summary> If there's more than one voice, the bar lines don't get drawn, except the ones between bars... </summary>
		public ObservableCollection2<Bar> Bars { get { return _bars; } }

		//data
		public int VoiceNumber
		{
			// Read-only here; it changes only through Ser_VoiceNumber during deserialisation or
			// through SetVoiceNumber.
			get { return voiceNumber; }
		}

		/// <summary> The central line for things created in this voice. </summary>
		public sbyte DefLine
		{
			get { return _defLine; }
			// Assigning the current value does nothing; a real change stores the value first and
			// then raises DefaultLine_Changed with the old and new lines.
			set
			{
				if (_defLine != value)
				{
					var oldLine = _defLine;
					_defLine = value;
					if (DefaultLine_Changed != null)
					{
						DefaultLine_Changed(this, new EventArgs_ChangedGeneric<sbyte>(oldLine, value));
					}
				}
			}
		}
		/// <summary> Returns -1 if text mark or volta brackets should ignore DefLine. </summary>
		public sbyte DefLine4TextAndVoltaBrackets
		{
			get
			{
				return !_textAboveStave ? (sbyte)11 : (sbyte)-1;
			}
		}

		/// <summary> Whether text and volta brackets default above or below the stave. </summary>
		public bool TextAboveStave
		{
			get { return _textAboveStave; }
			// Unlike DefLine and DefSymbol, this setter raises no event.
			set { _textAboveStave = value; }
		}

		/// <summary> The default symbol for notes with no specific symbol, or actual 'empty tunes' (where the user hasn't inputted a single note yet). </summary>
		public Symbol DefSymbol
		{
			get { return _defSymbol; }
			set
			{
				// Same pattern as DefLine: no event when the symbol is unchanged, otherwise store
				// it and raise DefaultSymbolChanged with old and new values.
				if (_defSymbol != value)
				{
					var oldVal = _defSymbol;
					_defSymbol = value;
					if (DefaultSymbolChanged != null)
					{
						DefaultSymbolChanged(this, new EventArgs_ChangedGeneric<Symbol>(oldVal, value));
					}
				}
			}
		}
		public event EventHandler<EventArgs_ChangedGeneric<sbyte>> DefaultLine_Changed;
		public event EventHandler<EventArgs_ChangedGeneric<Symbol>> DefaultSymbolChanged;

		/// <summary>
		/// Defines where barlines and Rests created in this voice should sit on an empty bar, on the 'Stave line'.
		/// User can correct the position of rests if they need to, by using the Custom X define tool
		/// </summary>
		public sbyte DefaultLine_Rests
		{
			get { return _defaultLine_Rests; }
			// No event is raised here, so listeners are not told when the rest line changes.
			set
			{
				if (_defaultLine_Rests != value)
				{
					_defaultLine_Rests = value;
				}
			}
		}

		//additional fields
		private bool _isDisposed;
		/// <summary>
		/// Makes Dispose_Prep run its bar loop at most once, even though both Dispose and outside
		/// callers may invoke it.
		/// </summary>
		private bool IsDisposed_Prep;
		private sbyte _defaultLine_Rests;
		/// <summary>
		/// Set to null at the end of Dispose; most settings, undo and disposal methods dereference
		/// it, so they need a voice that is still attached.
		/// </summary>
		public Musician_Silverlight ParentMuso;

		/// <summary>
		/// If false, operations against this voice should cease immediately.
		/// </summary>
		public bool IsDisposed { get { return _isDisposed; } }

		#region Serialisation

		#region Basic data serialisation

		/// <summary>
		/// The setter writes the field directly; the UID is registered with the session later, in
		/// bottom-up pass 0.
		/// </summary>
		[ProtoMember(6)]
		public int Ser_VoiceNumber
		{
			get { return this.VoiceNumber; }
			set { voiceNumber = value; }
		}

		/// <summary>
		/// These Ser_ properties bypass the event-raising setters, so deserialising raises no
		/// change events.
		/// </summary>
		[ProtoMember(8)]
		public sbyte Ser_DefLine
		{
			get { return _defLine; }
			set { _defLine = value; }
		}
		[ProtoMember(9)]
		public bool Ser_TextAboveStave
		{
			get { return _textAboveStave; }
			set { _textAboveStave = value; }
		}
		[ProtoMember(10)]
		public Symbol Ser_DefSymbol
		{
			get { return _defSymbol; }
			set { _defSymbol = value; }
		}
		[ProtoMember(11)]
		public sbyte Ser_DefaultLine_Rests
		{
			get { return this._defaultLine_Rests; }
			set { this._defaultLine_Rests = value; } //use direct _field access because DefLines can throw exceptions on note updates because they don't have timings yet (0.0)
		}

		[ProtoBeforeSerialization]
		public void PreSerialisation()
		{
			// Saving a single musical element keeps only the first bar, so the voice needs at
			// least one bar when serialised in that context.
			if (Session.SessionCurrent.Serialiser.Context == SerialisationContext.OGTfile_MUSELEM)
			{
				//only save 1st
				List<Bar> barsSave = new List<Bar>();
				barsSave.Add(this._bars[0]);
				this.Ser_Bars = barsSave;
			}
			else
			{
				// Other contexts snapshot every bar into a plain list, because protobuf writes
				// Ser_Bars and not the observable collection.
				this.Ser_Bars = _bars.ToList();
			}
		}
		[ProtoAfterDeserializationAttribute]
		public void PostSerialisation()
		{
			// A new collection instance replaces _bars, so anything still holding the previous
			// Bars collection no longer sees this voice's bars.
			ObservableCollection2<Bar> barsOBS = new ObservableCollection2<Bar>();
			barsOBS.AddRange(this.Ser_Bars);
			this._bars = barsOBS;
		}

		#endregion

		#region Restoration serialisation

		#region Child bar restoration (pass 0)

		[ProtoMember(7)]
		public List<Bar> Ser_Bars;//serialised last


		/// <summary>
		/// Tells the hierarchical restore which passes involve this voice: pass 0 for relinking and
		/// UIDs, pass 2 for reapplying settings.
		/// </summary>
		int[] IProtoSerialisable_HeirachialPostMod.ExecuteOnPassNo
		{
			get { return new int[] { 0, 2 }; }
		}

		void IProtoSerialisable_HeirachialPostMod.PostDeserialisation_TopDown(int pass, UndoLevel level, SerialisationContext context)
		{
			if (pass == 0)
			{
				// Bars that were read (a single bar, as undo restores one, or more) are relinked to
				// their voice, and the display is reattached only at line level or higher.
				if (level >= UndoLevel.LocationDoc_Sect)
				{
					PostBarDeserialised();
				}
				if (level >= UndoLevel.LocationDoc_Line)
				{
					this.VR_Display.Attach(this);
				}
			}
		}

		/// <summary>
		/// The voice's children in the restore hierarchy are its bars, in Bars order.
		/// </summary>
		IEnumerable<IProtoSerialisable_HeirachialPostMod> IProtoSerialisable_HeirachialPostMod.GetChildren()
		{
			return this.Bars.Select<Bar, IProtoSerialisable_HeirachialPostMod>(a => a);
		}

		IProtoSerialisable_HeirachialPostMod IProtoSerialisable_HeirachialPostMod.GetParent()
		{
			return this.ParentMuso;
		}

		/// <summary>Sets parent object references upon child objects in bars. Contains everything not covered in bar deserialising, because there's currently no better way to do this.</summary>
		private void PostBarDeserialised()
		{
			// Only bars whose parentVoice is still null are treated as freshly read; bars already
			// linked are left alone.
			foreach (Bar b in this.Bars)
			{
				if (b.parentVoice == null)//root bar
				{
					b.parentVoice = this;
					if (b.BarNumber > 0) //assume barnumber 0 has been replaced with a new bar - not necessary, because sometimes we'll be deserialising just 1 bar and inserting it.
					{
						// BarNumber is used as the index into Bars, so it must match the bar's
						// position; a single restored bar numbered 3 in a six-bar voice becomes
						// the next bar of Bars[2].
						this.Bars[b.BarNumber - 1].SetNextBar(b, false); //unfortunately you can't assume that this bar is either the first bar, or an inserted one with a valid prevbar - because sometimes we'll be deserialising just 1 bar and inserting it.
					}
					if (b.BarNumber + 1 < this.Bars.Count)
					{
						// Links forward to the bar at the following index when one exists, so in
						// the same example bar 3 gets Bars[4] as its next bar; the last bar keeps
						// its existing next link.
						b.SetNextBar(this.Bars[b.BarNumber + 1], false);
					}
				}
			}
		}
		#endregion


		/// <summary>
		/// Runs after the children have been handled; pass 0 settles the voice UID and pass 2
		/// reapplies settings.
		/// </summary>
		void IProtoSerialisable_HeirachialPostMod_BottomUp.PostDeserialisation_BottomUp(int pass, UndoLevel levelOfDeserialisation, SerialisationContext context)
		{
			if (pass == 0)
			{
				if (levelOfDeserialisation >= UndoLevel.LocationDoc_Line)
				{
					// When AssignNewUIDs.Suppress is set the voice takes a fresh UID without
					// releasing the stored one; otherwise the stored number is registered with the
					// session as it stands.
					if (this.GetSession().Serialiser.AssignNewUIDs.Suppress)
					{
						SetVoiceNumber(false);
					}
					else
					{
						this.GetSession().RegisterUID(voiceNumber);
					}
				}
			}
			else if (pass == 2)
			{
				if ((context == SerialisationContext.OGTfile) || (context == SerialisationContext.Undo))
				{
					// Only file loads and undo reapply settings, with forced updates for this
					// voice and all other options off; GetVoiceSettings needs ParentMuso to be set
					// by now.
					this.ApplySettings(this.GetVoiceSettings(), true, false, false, false, false, false);//will do the work
				}
			}
		}
		#endregion
		#endregion

		#region Constructor

		public readonly sbyte StaveLine_Top = 1;
		public readonly sbyte StaveLine_Bottom = 9;

		/// <summary>
		/// Leaves settings, the display and the bars unset; deserialisation fills them through the
		/// Ser_ members and the post-deserialisation passes.
		/// </summary>
		public Voice()
		{
		}

		/// <summary>
		/// Creates a voice upon the specified half bar.
		/// </summary>
		public Voice(Bar baseFirstBarOnOrNull, TimeSignature? firstBarTSIfBarIsNull, sbyte defaultLine, sbyte defaultLineRests, bool textAboveStave, Symbol defSymb, VoiceSettings vs, Session sess)
		{			//data
			// Stores the result of the session serialiser's Copy of the passed VoiceSettings
			// rather than vs itself.
			settings = sess.Serialiser.Copy<VoiceSettings>(vs);
			this.VR_NameOfVoice_LastRecorded = "";
			this.VoiceGroup = -1;
			_defLine = defaultLine;
			TextAboveStave = textAboveStave;
			_defSymbol = defSymb;
			// Each new voice takes the next session UID at once, and Dispose gives it back.
			voiceNumber = sess.GetNextUID(true);
			DefaultLine_Rests = defaultLineRests;
			this.VR_Display = new VR_Voice();
			// The display is attached before the first bar exists.
			VR_Display.Attach(this);

			// With no base bar the TimeSignature? argument must have a value, or .Value throws;
			// the new bar gets number 0.
			Bars.Add((baseFirstBarOnOrNull == null) ? new Bar(0, firstBarTSIfBarIsNull.Value, this) : new Bar(baseFirstBarOnOrNull, this));
		}

		#region Bar arrangement helpers
		/// <summary>
		/// Stores the arrays in settings first; then each bar, inside its own section-level safe
		/// action, tells every mark so marks can re-read the arrangement options.
		/// </summary>
		public void SetArrangeSettings(KeyValuePair<MarkType, bool>[] keepOffStave, KeyValuePair<MarkType, ArrangeDirection_Mark>[] arrangeDir)
		{
			settings.SetArrangeStuffFromArrays(keepOffStave, arrangeDir);
			foreach (var b in Bars)
			{
				b.VR.StartSafeAction(UndoLevel.LocationDoc_Sect, SafeActionType.AdjustBarLength);
				// Iterates over a ToArray snapshot, so a mark may change the bar's Marks
				// collection while being notified.
				GenMethods.ForEach(b.MyMarks.Marks.ToArray(), a =>
				{
					a.NotifyVoiceSettingsChanged(settings);
				});
				b.VR.EndSafeAction();
			}
		}
		#endregion

		#region Stem direction

		/// <summary>
		/// Equals on the nullable values treats two nulls as equal. Only the default changes here;
		/// existing stems are reset separately by SetAllStemDirsToDefault.
		/// </summary>
		public void SetStemDirection(StemDirection? newSD)
		{
			if (!Equals(settings.defStemDirection, newSD))
			{
				var oldSD = settings.defStemDirection;
				settings.defStemDirection = newSD;
				if (DefaultStemDirChanged != null)
				{
					DefaultStemDirChanged(this, new EventArgs_ChangedGeneric<StemDirection?>(oldSD, newSD));
				}
			}
		}

		/// <summary>
		/// With no fixed default, each notehead line is shifted by 5 and the extremes are compared.
		/// Lines {3,7} give {-2,2}: the tie goes Up. Lines {4,8} give {-1,3}: Down. All shifted
		/// values at or below 0 give Up, all above 0 give Down, and null or empty input gives Up.
		/// </summary>
		public StemDirection GetStemDirectionBasedOnSettings(sbyte[] linesAllNoteheadsInTuplet)
		{
			if (!settings.defStemDirection.HasValue)
			{
				if ((linesAllNoteheadsInTuplet == null)
				|| (linesAllNoteheadsInTuplet.Length == 0))
				{
					return StemDirection.Up;
				}
				int[] vals = linesAllNoteheadsInTuplet.Select(a => (a - 5)).Distinct().ToArray();
				int maxValue = vals.Max();
				int minValue = vals.Min();
				if (maxValue <= 0)
				{
					return StemDirection.Up;
				}
				else if (minValue > 0)
				{
					return StemDirection.Down;
				}
				else if (Math.Abs(minValue) >= Math.Abs(maxValue))
				{
					return StemDirection.Up;
				}
				else
				{
					return StemDirection.Down;
				}
			}
			else
			{
				return settings.defStemDirection.Value;
			}
		}

		/// <summary>
		/// Grace notes always point down, whatever the voice settings say.
		/// </summary>
		public StemDirection GetStemDirection_Grace() {
			return StemDirection.Down;
		}

		public event EventHandler<EventArgs_ChangedGeneric<StemDirection?>> DefaultStemDirChanged;

		#endregion

		#endregion

		/// <summary>
		/// Only empties the collection; the bars are neither disposed nor unlinked.
		/// </summary>
		protected void WipeMusic()
		{
			this._bars.Clear();
		}

		#region Settings

		/// <summary>
		/// Combines this voice's settings with the parent musician's settings, so ParentMuso must
		/// be set.
		/// </summary>
		public VoiceSettingsFile GetVoiceSettings()
		{
			return new VoiceSettingsFile(settings, ParentMuso.Settings);
		}

		public void ApplySettings(VoiceSettingsFile s, bool forceMusObjUpdatesForThisVoice, bool registerSafeUndo, bool applyForceSplitToExisting, bool applyDefStemDirectionToExisting, bool syncMarriedVoices, bool copyVolume)
		{
			if (registerSafeUndo)
			{
				// When undo is requested, one document-level undo state covers the whole change,
				// and the voice is registered as a safe action so nested operations do not open
				// undo states of their own.
				UndoHelper.StartUndoState_HigherLevel(UndoLevel.LocationDoc_Doc, new LocationDoc_Doc[] { this.ParentMuso.GetLocationDoc_Doc() }, SafeActionType.ApplySpecialOptions); //begin the single voice settings change, even if this op is being carried out on multiple voices married to this.
				this.GetSession().SafeActionHelper_Global.RegisterSafeAction(this, null, SafeActionType.ApplySpecialOptions); //prevent other items inside this operation from starting more undo states
			}
			if (syncMarriedVoices)
			{
				// With syncMarriedVoices, ApplySettings_Sub runs on each voice GetMarriedVoices
				// returns for this voice instead of calling it on this voice directly.
				foreach (Voice v in this.ParentMuso.GetMarriedVoices(this))
				{
					v.ApplySettings_Sub(s, forceMusObjUpdatesForThisVoice, applyForceSplitToExisting, copyVolume);
				}
			}
			else
			{
				this.ApplySettings_Sub(s, forceMusObjUpdatesForThisVoice, applyForceSplitToExisting, copyVolume);
			}
			if (applyDefStemDirectionToExisting)
			{
				// This stem reset applies only to this voice, even when married voices were
				// updated.
				this.SetAllStemDirsToDefault();
			}
			if (registerSafeUndo)
			{
				// Deregistration mirrors the registration above, so it happens only when undo was
				// requested.
				this.GetSession().SafeActionHelper_Global.DeRegisterSafeAction(this);
			}
		}
		public void ApplySettings_Sub(VoiceSettingsFile s, bool forceMusObjUpdatesForThisVoice, bool applyForceSplitToExisting, bool copyVolume)
		{
			// Forcing updates limits the cascade of the musician-level settings below to this
			// voice; otherwise null is passed as the cascade target.
			Voice[] cascadeTo = forceMusObjUpdatesForThisVoice ? new Voice[] { this } : null;
			ParentMuso.SetFermataStemDirection(s.FermataSD, forceMusObjUpdatesForThisVoice, cascadeTo);
			ParentMuso.SetTupletsRelativeToStave(s.TupletsRelativeToStave, forceMusObjUpdatesForThisVoice, cascadeTo);
			ParentMuso.SetTupletsRangeOVerGraceNotes(s.TupletBracketsRangeOverGracenotes, forceMusObjUpdatesForThisVoice, cascadeTo);
			ParentMuso.SetCrescendoStemDirection(s.CrescendoSD, forceMusObjUpdatesForThisVoice, cascadeTo);
			ParentMuso.SetAllowBarNumbers(s.AllowBarNumbers, forceMusObjUpdatesForThisVoice, cascadeTo);
			this.SetArrangeSettings(s.Mark_KeepOffStave.ToArray(), s.MarkAADs.ToArray());
			// Computed before SetStemDirection changes settings, so it compares the incoming value
			// with the one currently stored.
			bool stemDirectionHasChanged = GenMethods.NullableEquals(s.stemDirection, this.settings.defStemDirection);
			this.SetStemDirection(s.stemDirection);
			// Existing stems are reset only when updates are forced and NullableEquals found the
			// incoming and stored directions different.
			if (forceMusObjUpdatesForThisVoice && !stemDirectionHasChanged)
			{
				this.SetAllStemDirsToDefault();
			}
			// Stored before ForceSplitAllLegalTuplets_ThisVoiceOnly, which reads
			// settings.tuplets_splitByDefault.
			this.settings.tuplets_splitByDefault = s.Tuplets_SplitByDefault;
			if (applyForceSplitToExisting)
			{
				this.ForceSplitAllLegalTuplets_ThisVoiceOnly();
			}
			// The hide flag is set before the visibility refresh pass that follows.
			this.settings.HideStemsAndStandardTails = s.HideStemsAndStandardTails;
			this.ApplySettings_HideAllStemsAndTails();
			this.settings.SendMidiInstrument = s.SendMidiInstrumentInfo;
			this.settings.MidiInstrument = s.MidiInstrument;
			this.settings.MidiChannel = s.MidiChannel;
			// Volume is taken from the settings file only on request; the MIDI instrument, channel
			// and transpose are always copied.
			if (copyVolume)
			{
				this.settings.Volume = s.Volume;
			}
			this.settings.MIDITranspose = s.MidiTranspose;
		}
		/// <summary>
		/// One section-level safe action registered on the voice covers the stem reset of every
		/// bar.
		/// </summary>
		public void SetAllStemDirsToDefault()
		{
			this.GetSession().SafeActionHelper_Global.RegisterSafeAction(this, UndoLevel.LocationDoc_Sect, SafeActionType.AdjustBarLength);
			foreach (Bar b in this.Bars)
			{
				BarVisualRep.SetStemsToDefault(b);
			}
			this.GetSession().SafeActionHelper_Global.DeRegisterSafeAction(this);
		}
		/// <summary>
		/// Each bar gets its own safe action around refreshing all its stems and tails.
		/// </summary>
		private void ApplySettings_HideAllStemsAndTails()
		{
			foreach (Bar b in this.Bars)
			{
				b.VR.StartSafeAction(UndoLevel.LocationDoc_Sect, SafeActionType.AdjustBarLength);
				foreach (Stem s in b.MyNotes.Stems)
				{
					s.RefreshVisibility();
				}
				foreach (Tail t in b.MyNotes.Tails)
				{
					t.RefreshVisibility();
				}
				b.VR.EndSafeAction();
			}
		}
		private void ForceSplitAllLegalTuplets_ThisVoiceOnly()
		{
			foreach (Bar b in this.Bars)
			{
				foreach (TupletType myTup in b.VR.GetTuplets(false))
				{
					// With split-by-default off, every tuplet has its force-split cleared; with it
					// on, only tuplets whose Legal2ForceSplit returns AllowDivide are set to
					// split.
					if (!this.settings.tuplets_splitByDefault || (myTup.Legal2ForceSplit(b.TimeSig, ForceSplitOption.AllowDivide) == ForceSplitOption.AllowDivide))
					{
						b.VR.ChangeTupletForceSplit(myTup, this.settings.tuplets_splitByDefault);
					}
				}
			}
		}
		#endregion
		#region Clean up voice for deletion

		internal void Dispose_Prep(bool sectionDisposing)
		{
			if (!IsDisposed_Prep)
			{
				// Bars are prepared from last to first, matching the order Dispose uses.
				for (int f = Bars.Count - 1; f >= 0; f--)
				{
					Bars[f].Dispose_Prep(sectionDisposing);
				}
				IsDisposed_Prep = true;
			}
		}

		/// <summary>Each bar takes its right and left barline types from the bar of its number in the given voice.</summary>
		internal void TakeBarlinesFrom(Voice first)
		{
			// `first` must have a bar at every BarNumber this voice uses; a left barline is copied
			// only when this bar has one, in which case the source bar is expected to have one
			// too.
			foreach (Bar b in Bars)
			{
				b.VR.StartSafeAction(UndoLevel.Bar, SafeActionType.InternalOnly);
				b.GetRightBarline().Marktype = first.Bars[b.BarNumber].GetRightBarline().Marktype;
				if (b.GetLeftBarline() != null)
					b.GetLeftBarline().Marktype = first.Bars[b.BarNumber].GetLeftBarline().Marktype;
				b.VR.EndSafeAction();
			}
		}

		/// <summary>Dispose of this voice and its holdings.</summary>
		public void Dispose()
		{
			// Order matters: bars are prepared, the voice is flagged disposed and its UID
			// released, barlines are handed over, the bars are disposed, the parent is notified,
			// and only then is ParentMuso cleared.
			Dispose_Prep(false);
			_isDisposed = true;
			this.GetSession().DeregisterUID(this.VoiceNumber);
			// A stave's barlines live in its first voice only, so when the first voice is deleted
			// the voice that becomes first takes each bar's barlines from it before its bars go
			// (an undo's voice swap puts the voice straight back, so hands on nothing).
			if (this.ParentMuso.Music.Count > 1 && this.ParentMuso.Music[0] == this && !UndoHelper.UndoOrRedoInProgress)
				this.ParentMuso.Music[1].TakeBarlinesFrom(this);
			// Bars are disposed from last to first.
			for (int i = Bars.Count - 1; i >= 0; i--)
			{
				Bars[i].Dispose();
			}
			// Must come before ParentMuso is cleared on the next line, since it goes through that
			// reference.
			this.ParentMuso.NotifyVoiceDisposed(this);
			this.ParentMuso = null;
		}
		#endregion

		#region IDocumentComponent Members

		UndoLevel IDocumentComponent.GetUndoLevel()
		{
			return UndoLevel.LocationDoc_Line; //most precise setting available is row-level. below that is not permitted by the undo system, even if there is pixelLine data available.
		}

		IDocumentComponent IDocumentComponent.GetParent()
		{
			return this.ParentMuso;
		}

		IEnumerable<IDocumentComponent> IDocumentComponent.GetChildrenDocComponents()
		{
			return this.Bars;
		}

		#endregion

		IBubbleGetParent IBubbleGetParent.GetBubbleParent()
		{
			return ParentMuso;
		}


		/// <summary>
		/// Looks at every bar married to this voice's bar barNo and returns the first non-null
		/// grace note owner at the timing, in the order GetMarriedBars yields, or null.
		/// </summary>
		internal Notehead GetGraceNoteOwner_AllMarried(int barNo, float timing)
		{
			return ParentMuso.GetMarriedBars(this.Bars[barNo]).ToArray().Select(a => (a.GetGraceNoteOwner(timing))).Where(a => (a != null)).FirstOrDefault();
		}
		
		/// <summary>
		/// Beats within a bar start at 1 and end at TimeSig.EndOfBar. If every bar ends at E, going
		/// from beat 3 of bar 0 to beat 2 of bar 2 gives (E-3)+(E-1)+(2-1). barTo must be reachable
		/// from barFrom through NextBar.
		/// </summary>
		public float GetBeatsBetween(float from, int barFrom, float to, int barTo)
		{
			float returnV = 0;
			if (barFrom == barTo)
			{
				returnV = to - from;
			}
			else
			{
				Bar b = this.Bars[barFrom];
				returnV += b.TimeSig.EndOfBar - from;
				b = b.NextBar;
				for ( ;b.BarNumber < barTo; b=b.NextBar)
				{
					returnV += b.TimeSig.EndOfBar - 1f;
				}
				returnV += to - 1f;
			}
			return returnV;
		}

		#region GetBar_EndOfBarDisallowed

		/// <summary>Use when position in target bar = (immediate following bar, beat 0) is not appropriate.</summary>
		public Bar GetBar_EndOfBarDisallowed(float from, int barFrom, float addNoBeats)
		{
			Bar bar;
			float beat;
			GetBarAndBeat_EndOfBarDisallowed(from, barFrom, addNoBeats, out bar, out beat);
			return bar;
		}
		
		/// <summary>Use when position in target bar = (immediate following bar, beat 0) is not appropriate.</summary>
		public void GetBarAndBeat_EndOfBarDisallowed(float from, int barFrom, float addNoBeats, out Bar BarTo, out float beatTo)
		{
			Bar b = this.Bars[barFrom];
			float lastBeat = from;
			float totalBeats = 0f;
			while (GenMethods.BeatSmallerThanOrEqual((b.TimeSig.EndOfBar - lastBeat) + totalBeats, addNoBeats))
			{
				totalBeats += b.TimeSig.EndOfBar - lastBeat;
				lastBeat = 1f;
				b = b.NextBar;
				if (b == null)
				{
					break;
				}
			}
			BarTo = b;
			// Running past the last bar gives a null bar and beat -1.
			beatTo = (b == null) ? -1f : addNoBeats - totalBeats + lastBeat;
		}
		#endregion

		#region Multi bar markings

		#region Volta

		/// <summary>
		/// Returns an empty list unless startIn holds a mark related to VoltaEnd; otherwise the
		/// earlier run (when requested) comes first, then this bar's mark, then the following bars.
		/// </summary>
		public List<Mark> GetVoltas_Continous(Bar startIn, bool mustHaveSameDocumentLocation, bool lookBackwardToo)
		{
			List<Mark> returnV = new List<Mark>();
			Mark markingHere = startIn.MyMarks.Marks.FirstOrDefault(a => SymbolAndEnumMethods.MarkTypesAreRelated(a.Marktype, MarkType.VoltaEnd));
			if (markingHere != null)
			{
				if (lookBackwardToo)
				{
					returnV.AddRange(GetVoltas_Continous_Exclusive(startIn, true));
				}
				returnV.Add(markingHere);
				returnV.AddRange(GetVoltas_Continous_Exclusive(startIn, false));
			}
			return returnV;
		}
		/// <summary>
		/// For each bar, the chain getter takes the first VoltaEnd-related mark, which may be null;
		/// it also receives a predicate rejecting startAfter itself and one matching a null mark.
		/// Nulls are dropped from what is returned.
		/// </summary>
		public static IEnumerable<Mark> GetVoltas_Continous_Exclusive(Bar startAfter, bool getPrevTrueGetAfterFalse)
		{
			return startAfter.ChainReaction_Get<Mark>(delegate(Bar a)
			{
				return new List<Mark>() { a.MyMarks.Marks.FirstOrDefault(m => SymbolAndEnumMethods.MarkTypesAreRelated(m.Marktype, MarkType.VoltaEnd)) };
			},
				delegate(Bar bar) { return bar != startAfter; },
				delegate(Mark a) { return a == null; },
				getPrevTrueGetAfterFalse
			).Where(a => a != null);
		}
		#endregion

		#region Crescendo
		/// <summary>
		/// One holder safe action spans the whole generation, and each bar's AddMark runs in its
		/// own section-level safe action.
		/// </summary>
		public static void GenerateCrescendo(MarkType mt, float timingInLeftBar, float timingToInRightBar, Bar bar_Left, Bar bar_to, out List<KeyValuePair<MusObj_MarkType, Bar>> added)
		{
			SafeActionObjectDud holder = new SafeActionObjectDud();
			bar_Left.GetSession().SafeActionHelper_Global.RegisterSafeAction(holder, UndoLevel.LocationDoc_Sect, SafeActionType.AdjustBarLength);
			added = Voice.GenerateCresc(mt, bar_Left, timingInLeftBar, bar_to, timingToInRightBar);
			foreach (KeyValuePair<MusObj_MarkType, Bar> kvp in added)
			{
				kvp.Value.VR.StartSafeAction(UndoLevel.LocationDoc_Sect, SafeActionType.AdjustBarLength);
				kvp.Value.AddMark(kvp.Key, false);
				kvp.Value.VR.EndSafeAction();
			}
			bar_Left.GetSession().SafeActionHelper_Global.DeRegisterSafeAction(holder);
		}
		private static List<KeyValuePair<MusObj_MarkType, Bar>> GenerateCresc(MarkType mt, Bar barleft, float timingInLeftBar, Bar rightBar, float timingToInRightBar)
		{
			// The mark line comes from the musician-wide crescendo arrangement setting, not from
			// the voice settings.
			sbyte markLine = Mark.MarkType2Line_Default(mt, barleft.parentVoice.ParentMuso.Settings.CrescendoDefaultAAD);
			string txtLeft = "<Text>";
			string txtRight = "<Text>";

			List<KeyValuePair<MusObj_MarkType, Bar>> returnV = new List<KeyValuePair<MusObj_MarkType, Bar>>();
			Bar currentBar = barleft;
			TextMark tmLeft = null, tmRight = null;
			Session sess = barleft.GetSession();
			// Creates one Mark_Ranging per bar from the left bar to the right bar inclusive; each
			// knows the whole range. The walk also stops when NextBar runs out.
			for (; ((currentBar != null) && (currentBar.BarNumber <= rightBar.BarNumber)); currentBar = currentBar.NextBar)
			{
				float currentTiming;
				if (currentBar == barleft)
				{
					currentTiming = timingInLeftBar;
				}
				else
				{
					currentTiming = 0;
				}
				float lastTiming;
				if (currentBar == rightBar)
				{
					lastTiming = timingToInRightBar;
				}
				else
				{
					lastTiming = currentBar.GetTimingBreaks(false, false, false).Last();
				}

				Mark_Ranging mr = new Mark_Ranging(mt, markLine, barleft, timingInLeftBar, rightBar, timingToInRightBar, currentBar);
				returnV.Add(new KeyValuePair<MusObj_MarkType, Bar>(mr, currentBar));
				if (currentBar == barleft)
				{
					// The left circled text mark sits at the start timing in the left bar, with
					// the same arrange priority as that bar's ranging mark.
					tmLeft = new TextMark(txtLeft, TextMarkType.Circled, markLine, currentTiming, null, sess);
					tmLeft.AutoArrangePriority = mr.AutoArrangePriority;
					returnV.Add(new KeyValuePair<MusObj_MarkType, Bar>(tmLeft, currentBar));
				}
				if (currentBar == rightBar)
				{
					// The right text mark sits at timingToInRightBar; when the range is one bar,
					// both text marks end up in that bar.
					tmRight = new TextMark(txtRight, TextMarkType.Circled, markLine, lastTiming, null, sess);
					tmRight.AutoArrangePriority = mr.AutoArrangePriority;
					returnV.Add(new KeyValuePair<MusObj_MarkType, Bar>(tmRight, currentBar));
				}
			}
			// The ranging marks are linked to the text marks only after the loop, because tmRight
			// is created in the last iteration and every bar's mark must reference both.
			foreach (KeyValuePair<MusObj_MarkType, Bar> kvp in returnV)
			{
				if (kvp.Key is Mark_Ranging)
				{
					(kvp.Key as Mark_Ranging).SetTM(tmLeft, LeftOrRight.Left, false, true, false);
				}
			}
			foreach (KeyValuePair<MusObj_MarkType, Bar> kvp in returnV)
			{
				if (kvp.Key is Mark_Ranging)
				{
					(kvp.Key as Mark_Ranging).SetTM(tmRight, LeftOrRight.Right, false, true, false);
				}
			}
			// Makes every generated mark, ranging and text alike, depend on the others.
			MusObj_MarkType.MakeMutuallyDependent(returnV.ExtractKeys(), false, false);
			return returnV;
		}
		#endregion

		#region VoltaStart
		
		private string GenerateVolta_GetText(Bar barLeft)
		{
			// Looks at the previous bar for a VoltaStart-related mark; with none, numbering starts
			// at "1".
			Mark prevMarking = barLeft.PrevBar == null ? null : barLeft.PrevBar.MyMarks.Marks.FirstOrDefault(a=>SymbolAndEnumMethods.MarkTypesAreRelated(a.Marktype, MarkType.VoltaStart));
			string returnV;
			if (prevMarking == null)
			{
				returnV = "1";
			}
			else
			{
				// Takes the first TextMark among that mark's mutual dependants, so one must exist.
				string str_old = TextMarkControl.ConvertFromFancyNumbers(((prevMarking.GetMutualAOIDependants_MarkType().First(a => a is TextMark)) as TextMark).Text);
				char[] array = str_old.ToArray();
				// Splits the text at non-digit characters and keeps the last run of digits, so
				// text "1, 2" yields 2 and the new volta is numbered 3.
				char[] array2 = array.SplitAndExclude((char a) => ((a < '0') || (a > '9'))).LastOrDefault();
				if (array2 != null)
				{
					int num = int.Parse(new string(array2), CultureInfo.InvariantCulture);
					num++;
					returnV = num.ToString();
				}
				else
				{
					List<int> array3 = new List<int>();
					// When the text has no digits, the number is one more than the count of
					// bracket text marks found walking back from the previous bar.
					List<int> value = this.IndexVoltaStarts_OnOrBefore(barLeft.BarNumber - 1, ref array3);
					returnV = ((value.Count) + 1).ToString();
				}
			}
			return TextMarkControl.ConvertToFancyNumbers(returnV);
		}

		/// <summary>Returns indexes of the most recent VoltaStart. Note that values are returned in reverse order</summary>
		public List<int> IndexVoltaStarts_OnOrBefore(int onOrBeforeBar, ref List<int> allBarsHoldingVoltas)
		{
			List<int> returnV = new List<int>();
			for (int i = onOrBeforeBar; i >= 0; i--)
			{
				if (Bars[i].MyMarks.TextMarks.FirstOrDefault(a => a.TMType == TextMarkType.VoltaBracket) != null)
				{  //Check the start TextMarks first: a Volta Start could be \nonexistent, 'end only'. Not allowed
					returnV.Add(i);
				}
				else if (!Bars[i].MyMarks.Marks.Any(a => SymbolAndEnumMethods.MarkTypesAreRelated(a.Marktype, MarkType.VoltaStart)))
				{
					break;
				}
				allBarsHoldingVoltas.Add(i);
			}
			return returnV;
		}
		
		/// <summary>Indexes the voltas on or after BarNo, regardless of voltastart or voltaend. </summary>
		public List<int> IndexVoltaStarts_OnOrAfter(int onOrAfterBar, ref List<int> allBarsHoldingVoltas)
		{
			List<int> returnV = new List<int>();
			for (int i = onOrAfterBar; i < Bars.Count; i++)
			{
				if (Bars[i].MyMarks.TextMarks.FirstOrDefault(a => a.TMType == TextMarkType.VoltaBracket) != null)
				{  //Check the start TextMarks first: a Volta Start could be \nonexistent, 'end only'. Not allowed
					returnV.Add(i);
				}
				else if (!Bars[i].MyMarks.Marks.Any(a => SymbolAndEnumMethods.MarkTypesAreRelated(a.Marktype, MarkType.VoltaStart)))
				{
					break;
				}
				allBarsHoldingVoltas.Add(i);
			}
			return returnV;
		}

		#endregion

		public void GenerateRangingMark(int bar_Left, int bar_to, MarkType mt, out List<KeyValuePair<MusObj_MarkType, Bar>> added)
		{
			// Covers from beat 0 of the left bar to TimeSig.EndOfBar of the right bar.
			GenerateRangingMark(bar_Left, bar_to, 0, Bars[bar_to].TimeSig.EndOfBar, mt, out added);
		}

		public void GenerateRangingMark(int bar_Left, int bar_to, float timing, float timingTo, MarkType mt, out List<KeyValuePair<MusObj_MarkType, Bar>> added)
		{
			GenerateRangingMark(bar_Left, bar_to, timing, timingTo, mt, new MusObj_MarkType[0], out added);
		}

		internal void GenerateRangingMark(int bar_Left, int bar_to, float timing, float timingTo, MarkType mt, ICollection<MusObj_MarkType> existingMutuals, out List<KeyValuePair<MusObj_MarkType, Bar>> added)
		{
			SafeActionObjectDud holder = new SafeActionObjectDud();
			// A holder object's safe action spans the whole generation, so the per-bar AddMark
			// calls below nest inside it.
			this.GetSession().SafeActionHelper_Global.RegisterSafeAction(holder, UndoLevel.LocationDoc_Sect, SafeActionType.EditMarkings);
			added = GenerateRangingMark(Bars[bar_Left], timing, Bars[bar_to], timingTo, mt, existingMutuals);
			foreach (KeyValuePair<MusObj_MarkType, Bar> KVP in added)
			{	 
				KVP.Value.VR.StartSafeAction(UndoLevel.LocationDoc_Sect, SafeActionType.AdjustBarLength);
				KVP.Value.AddMark(KVP.Key, false);
				KVP.Value.VR.EndSafeAction();
			}
			this.GetSession().SafeActionHelper_Global.DeRegisterSafeAction(holder);
		}
		private static List<KeyValuePair<MusObj_MarkType, Bar>> GenerateRangingMark(Bar barleft, float timing, Bar rightBar, float timingTo, MarkType mt, ICollection<MusObj_MarkType> existingMutuals)
		{
			// The mark line comes from this voice's arrangement setting for the mark type, looked
			// up with a downward stem.
			sbyte markLine = Mark.MarkType2Line_Default(mt, barleft.parentVoice.settings.GetMarkAAD(mt, StemDirection.Down));
			
			List<KeyValuePair<MusObj_MarkType, Bar>> returnV = new List<KeyValuePair<MusObj_MarkType, Bar>>();
			for (Bar b = barleft; ((b != null) && (b.BarNumber <= rightBar.BarNumber)); b = b.NextBar)
			{
				// Each bar in the range, including both ends, gets its own Mark_Ranging carrying
				// the full range.
				Mark_Ranging mr = new Mark_Ranging(mt, markLine, barleft, timing, rightBar, timingTo, b);
				returnV.Add(new KeyValuePair<MusObj_MarkType, Bar>(mr, b));
			}
			if (mt == MarkType.VoltaStart)
			{
				// A volta gets a bracket text mark at beat 0 of the left bar, numbered by
				// GenerateVolta_GetText; returnV[0] exists because the left bar always gets a
				// ranging mark.
				TextMark tm = new TextMark("<Text>", TextMarkType.VoltaBracket, markLine, 0, null, barleft.GetSession());
				tm.Text = barleft.parentVoice.GenerateVolta_GetText(barleft);
				tm.AutoArrangePriority = returnV[0].Key.AutoArrangePriority;
				returnV.Add(new KeyValuePair<MusObj_MarkType, Bar>(tm, barleft));
			}
			else if (mt == MarkType.Crescendo)
			{
				// A crescendo reuses existing text marks at its start and end timings instead of
				// creating new ones.
				GenerateRangingMark_Sub(existingMutuals, returnV, timing, LeftOrRight.Left);
				GenerateRangingMark_Sub(existingMutuals, returnV, timingTo, LeftOrRight.Right);
			}
			// Existing mutual marks join the new ones, so the whole group depends on each other.
			MusObj_MarkType.MakeMutuallyDependent(returnV.ExtractKeys().Concat(existingMutuals).ToArray(), true, false);
			return returnV;
		}

		private static void GenerateRangingMark_Sub(ICollection<MusObj_MarkType> existingMutuals, List<KeyValuePair<MusObj_MarkType, Bar>> generatedMarks, float timingg, LeftOrRight side)
		{
			// Takes the first existing TextMark whose beat matches the timing; with none, the
			// ranging marks are left unlinked on that side.
			TextMark tm = existingMutuals.OfType<TextMark>().Where(a => a.beat.BeatEquals(timingg)).FirstOrDefault();
			if (tm != null)
			{
				generatedMarks.Select(a => a.Key).OfType<Mark_Ranging>().ForEach(a =>
				{
					a.SetTM(tm, side, false, false, false);
				});
			}
		}

		#region Multiple measure rest
		
		private string GenerateMultipleMeasureRest_GetText(Bar barLeft, Bar barRight)
		{
			// Counts bars inclusively: bars 4 to 7 give "4".
			return (barRight.BarNumber - barLeft.BarNumber + 1).ToString();
		}
		#endregion

		#endregion

		#region Balancing functions

		#region Break up notes

		protected void BreakUpNotesThatRequireTies(ObservableCollection2<Bar> bars)
		{
			for (int b = 0; b < bars.Count; b++)
			{
				// Applies the single-bar version to every bar in the given collection, in order.
				BreakUpNotesThatRequireTies(bars[b]);
			}
		}
		protected void BreakUpNotesThatRequireTies(Bar bar)
		{
			for (int i = 0; i < bar.MyNotes.Count; i++)
			{
				List<Rest> toAdd = new List<Rest>();
				MusObj_NoteType note = bar.MyNotes[i];
				if ((note is Notehead) || (note is Rest))
				{
					// Uses the appearance duration of each notehead or rest; other note types are
					// skipped, and AddRests is still called with an empty list.
					float dur = bar.GetBeatDuration(note.beat, null, DurationType.AppearanceDuration, note is Rest);
					float newDur;
					var broke = BreakUpNotesThatRequireTies_maxNoteLength(note, dur, bar.GetParentDocument().S.forceRestsToFallOnTheStave, out newDur);
					toAdd.AddRange(broke);
				}
				bar.AddRests(toAdd);
			}
		}

		/// <summary>
		/// Keeps the note at a legal length and fills the rest of its duration with rests. A note
		/// of 2.5 tuplet units whose symbol takes the default list becomes 2 (largest legal length
		/// below 2.5), followed by a rest of 0.5 at note.beat plus the real length of 2.
		/// </summary>
		public static List<Rest> BreakUpNotesThatRequireTies_maxNoteLength(MusObj_NoteType note, float duration_tup, bool restsMustFallOnStave, out float newNoteDuration_real)
		{
			List<Rest> returnV = new List<Rest>();
			float duration = duration_tup, duration_NoteTup;
			if (NoteDurationIsIllegal(duration, note, true))
			{
				// Whole and half note symbols whose duration is legal in the general list keep the
				// full duration and get a matching symbol instead.
				if (note.SymbolType.IsWholeNote() || note.SymbolType.IsHalfNote())
				{
					if (!NoteDurationIsIllegal(duration))
					{
						note.SetSymbolType(SymbolAndEnumMethods2.Duration2NoteSymbol_Tup(duration, note.SymbolType));
						duration_NoteTup = duration;
					}
					else
					{
						duration_NoteTup = ClosestNoteDuration_LessThan(duration);
					}
				}
				else
				{
					duration_NoteTup = ClosestNoteDuration_LessThan(duration);
				}
			}
			else
			{
				duration_NoteTup = duration;
			}
			TupletType myTup = note.GetTupType();
			duration -= duration_NoteTup;
			// Tuplet units are converted to real beats for the note's new length and for placing
			// the rests.
			newNoteDuration_real = TupletType.TupletDuration2RealDuration(duration_NoteTup, myTup, false);
			float newBeat = note.beat + newNoteDuration_real;

			Session sess = note.ParentBar.GetSession();
			// Each rest is the largest legal length not above what remains; a remainder still
			// above zero but below 0.125 makes ClosestNoteDuration_Floor throw.
			while (GenMethods.Beat1LargerThan(duration, 0f)) //rest
			{
				float droppedOn = ClosestNoteDuration_Floor(duration);
				float timing = newBeat;

				returnV.Add(new Rest(droppedOn, note.line, timing, restsMustFallOnStave, sess));
				duration -= droppedOn;
				newBeat += TupletType.TupletDuration2RealDuration(droppedOn, myTup, false);
			}

			return returnV;
		}
		/// <summary>
		/// Peels rests off the end of the note while its remaining tuplet duration is illegal for
		/// its symbol, and stops as soon as the remainder is legal. A note at beat 1 lasting 2.5
		/// gets a rest of 2 at beat 1 plus the real length of 0.5, leaving the note 0.5 long.
		/// </summary>
		protected static List<Rest> BreakUpNotesThatRequireTies_maxRestLength(MusObj_NoteType note, float duration, bool restsMustFallOnStave, out float newNoteDuration)
		{
			List<Rest> returnV = new List<Rest>();
			bool alreadyMax = true;
			TupletType myTup = note.GetTupType();
			duration = TupletType.RealDuration2TupletDuration(duration, myTup);
			Session sess = note.ParentBar.GetSession();
			while (GenMethods.Beat1LargerThan(duration, 0f)) //rest
			{
				if (NoteDurationIsIllegal(duration, note, true))
				{
					alreadyMax = false;
					float currentDuration = ClosestNoteDuration_Floor(duration);
					// The rest starts where the shortened note ends, so rests are placed from the
					// end backwards.
					float timing = note.beat + TupletType.TupletDuration2RealDuration(duration - currentDuration, myTup, false);
					returnV.Add(new Rest(currentDuration, note.line, timing, restsMustFallOnStave, sess));
					duration -= currentDuration;
				}
				else if (NoteDurationIsIllegal(duration, note, true)) //for rests
				{
					alreadyMax = false;
					float currentDuration = ClosestNoteDuration_LessThan(duration);
					float timing = note.beat + duration - currentDuration;
					returnV.Add(new Rest(currentDuration, note.line, timing, restsMustFallOnStave, sess));
					duration -= currentDuration;
				}
				else
				{
					if (alreadyMax)
					{	//note is already at its maxiumu duration! (without dotting) - should not actually occur any more
						break;
					}
					break;
				}
			}

			// The returned note length is given back in real beats, not tuplet units.
			duration = TupletType.TupletDuration2RealDuration(duration, myTup, false);
			newNoteDuration = duration;
			return returnV;
		}
		public static float ClosestNoteDuration_Floor(float duration)
		{
			// Returns the largest table entry not above the duration: 2.5 gives 2 and 0.3 gives
			// 0.25; below 0.125 it throws.
			float[] ar = new float[] { 0.125f, 0.25f, 0.375f, 0.5f, 0.75f, 1f, 1.5f, 2f, 3f, 4f, 6f };
			ar = ar.Where(a => GenMethods.Beat1SmallerThanOrEqual(a, duration)).ToArray();
			if (ar.Length > 0)
			{
				return ar.Max();

			}
			else
			{
				throw new Exception(" the input note or rest duration is smaller than all known note and rest durations ");
			}
		}

		public static float ClosestNoteDuration_LessThan(float duration_tup)
		{
			var tryDurs = GetAllLegalDurations_Tup();
			// Strictly less than: 2 gives 1.5, and 0.125 or less throws.
			float[] ar = tryDurs.Where(a => GenMethods.Beat1SmallerThan(a, duration_tup)).ToArray();
			if (ar.Length > 0)
			{
				return ar.Max();
			}
			else
			{
				throw new Exception(" the input note or rest duration is smaller than all known note and rest durations ");
			}
		}
		public static float[] GetAllLegalDurations_Tup()
		{
			// A new array is returned on every call, so callers may change it freely.
			return new float[] { 0.125f, 0.25f, 0.375f, 0.5f, 0.75f, 1f, 1.5f, 2f, 3f, 4f, 6f };
		}

		#endregion
		public static bool NoteDurationIsIllegal(float duration_tup)
		{
			// Checks against the general list only, using BeatEquals: 2.5 is illegal and 3 is
			// legal.
			return !(GetAllLegalDurations_Tup().Any(a => a.BeatEquals(duration_tup)));
		}
		/// <summary>
		/// The list of standard (non-dotted) note and rest beat durations: x-1 where x= the shortest symbol duration that doesn't need dotting.
		/// </summary>
		public static bool NoteDurationIsIllegal(float duration_tup, MusObj_NoteType note, bool ignoreRestSymbolLimits)
		{
			float[] durations;
			// Rests use the general list when rest-symbol limits are ignored; otherwise each
			// symbol has its own list of allowed tuplet durations.
			if (ignoreRestSymbolLimits && note.SymbolType.IsRest())
			{
				durations = Voice.GetAllLegalDurations_Tup();
			}
			else
			{
				switch (note.SymbolType)
				{
					case Symbol.NoteBeamedQuaver:
					case Symbol.RestQuaver:
					case Symbol.NoteGraceQuaver:
						durations = new float[] { 0.125f, 0.25f, 0.375f, 0.5f, 0.75f, 1f, 1.5f, 2f, 3f, 4f, 6f };
						break;
					case Symbol.Crotchet:
					case Symbol.NoteBeamedCrotchet:
					case Symbol.RestCrotchet:
						durations = new float[] { 4f, 6f };
						break;
					case Symbol.Minim:
					case Symbol.NoteBeamedMinim:
					case Symbol.RestMinim:
						durations = new float[] { 2f, 3f };
						break;
					case Symbol.Semibreve:
						durations = new float[] { 4f, 6f };
						break;
					case Symbol.Breve:
						durations = new float[] { 2f, 3f };
						break;
					case Symbol.Semiquaver:
						durations = new float[] { 0.25f, 0.375f };
						break;
					case Symbol.RestSemiquaver:
						durations = new float[] { 0.125f };
						break;
					case Symbol.RestSemibreve:
						durations = new float[] { 0.5f, 0.75f };
						break;
					// Symbols not listed above fall back to durations from 0.125 up to 1.5.
					default:
						durations = new float[] { 0.125f, 0.25f, 0.375f, 0.5f, 0.75f, 1f, 1.5f };
						break;
				}
			}
			return !durations.Any(a => a.BeatEquals(duration_tup));
		}

		/// <summary>
		/// Parses the leading run of char.IsNumber characters and removes it from text: "12ab"
		/// gives 12 and leaves "ab", and "34" gives 34 and leaves "". With no leading digit, or an
		/// empty string, it returns false, sets -1 and leaves text unchanged.
		/// </summary>
		public static bool RemoveNumberFromFrontOfString_Int(ref string text, out float removedNum)
		{
			removedNum = -1;
			int endIndex = text.Length - 1; //If no index found here.. Assume whole text is a number with no letters
			for (int i = 0; i < text.Length; i++)
			{
				if (!char.IsNumber(text[i]))
				{
					endIndex = i - 1;
					break;
				}
			}

			if (endIndex >= 0)
			{
				removedNum = float.Parse(text.Substring(0, endIndex + 1), CultureInfo.InvariantCulture);
				text = text.Substring(endIndex + 1);
				return true;
			}
			return false;
		}
		/// <summary>
		/// Like the integer version but accepts one decimal point: "1.5x" gives 1.5 and leaves "x",
		/// while "1.2.3" gives 1.2 and leaves ".3". A lone "." is rejected and returns false.
		/// </summary>
		public static bool RemoveNumberFromFrontOfString_Float(ref string text, out float removedNum)
		{
			removedNum = -1;
			bool foundPoint = false;
			int endIndex = text.Length - 1; //If no index found here.. Assume whole text is a number with no letters
			for (int i = 0; i < text.Length; i++)
			{
				if (((text[i] == '.') && !foundPoint) || char.IsNumber(text[i]))
				{
					if (text[i] == '.')
					{
						foundPoint = true;
					}
				}
				else
				{
					endIndex = i - 1;
					break;
				}
			}

			if (endIndex >= 0 && text.Substring(0, endIndex + 1) != ".")
			{
				removedNum = float.Parse(text.Substring(0, endIndex + 1), CultureInfo.InvariantCulture);
				text = text.Substring(endIndex + 1);
				return true;
			}
			return false;
		}
		#endregion

		protected bool InsertRests()
		{
			bool returnV = true;
			// Every bar is processed even after one fails, and each bar is also split and dotted;
			// the result is false if any bar's InsertRests returned false.
			for (int b = 0; b < _bars.Count; b++)
			{
				if (!_bars[b].InsertRests())
				{
					returnV = false;
				}
				_bars[b].SplitTupNotesAndRests();
				_bars[b].SetDotted();
			}
			return returnV;
		}
		/// <summary>
		/// Links the current last bar to the new one before adding it; the bar's number is not set
		/// here.
		/// </summary>
		public void AddBarAtEnd(Bar b)
		{
			if (this._bars.Any())
			{ //ensure connections are set up properly.
				this._bars.Last().SetNextBar(b);
			}
			this._bars.Add(b);
		}
		/// <summary>
		/// Needs at least one bar; after removal, the new last bar's next link is cleared.
		/// </summary>
		public void RemoveBarAtEnd()
		{
			_bars.RemoveAt(_bars.Count - 1);
			if (_bars.Any())
			{
				_bars.Last().SetNextBar(null);
			}
		}
		

		#region MusObj Generation and Save/Restore

		internal void SetVoiceNumber(bool deregisterOldUID)
		{
			// The voice number is a sorting parameter, so every dependent of every bar is told
			// before and after it changes.
			var children = this.Bars.SelectMany(a => a.GetAOIDependents_IEnum()).ToArray();
			GenMethods.ForEach(children, a => a.OnSortingParameterToBeChanged());
			if (deregisterOldUID)
			{
				this.GetSession().DeregisterUID(this.voiceNumber);
			}
			this.voiceNumber = this.GetSession().GetNextUID(true);
			GenMethods.ForEach(children, a => a.OnSortingParameterChangeCompleted());
		}
		#endregion
		
		#region Customisation of available settings

		/// <summary>
		/// For each bar index: when joining a group (number not -1) where another voice has that
		/// bar, the bar shares that voice's PosX calculator. Otherwise, if the old group still has
		/// voices, the bar gets a new calculator; if not, it keeps its own. Nothing happens when
		/// both arrays are empty.
		/// </summary>
		public void SetVoiceGroup_PosXCalc(sbyte newVoiceGroupNumber, Voice[] voicesOfNewNumber, Voice[] voicesOfOld)
		{
			bool noSame = !voicesOfOld.Any();
			if (voicesOfNewNumber.Any() || !noSame)
			{
				Session sess = this.GetSession();
				for (int voiceI = 0; voiceI < Bars.Count; voiceI++)
				{
					Voice vg = (newVoiceGroupNumber == -1) ? null : voicesOfNewNumber.Where(a=>(a.Bars.Count > voiceI)).FirstOrDefault();
					Bar bar = this.Bars[voiceI];
					XPosCalculator2 pos;
					if (vg != null)
					{
						pos = vg.Bars[voiceI].PosX;
					}
					else
					{
						if (noSame)
						{
							pos = null;
						}
						else
						{
							pos = new XPosCalculator2(voiceI, bar.TimeSig, bar.PosX.syncHelper, this.GetSection());
						}
					}
					if (pos != null)
					{
						bar.SetXPosCalculator(pos);
					}
				}
			}
		}

		
		#endregion

		#region Add missing text marks to VoiceName methods

		internal void VoiceNameTextBox_NotifyEditStart()
		{
			// Does nothing while an undo recording is already running; otherwise it registers the
			// safety bump, opens the voice undo state and finishes the bump setup, in that order.
			if (!UndoHelper.Undo_RecordingATM)
			{
				Session.SessionCurrent.SafeActionHelper_SafetyNet.SetBumpAction_Step1(this.VoiceName_SafetyBump, SafeActionType.InsertVoolumeMarkings);
				DRWPF.HighLevel.UndoHelper.StartUndoState_HigherLevel_Voice(this, SafeActionType.InsertVoolumeMarkings);
				Session.SessionCurrent.SafeActionHelper_SafetyNet.SetBumpAction_Step2();
			}
		}

		
		
		internal void VoiceNameTextBox_NotifyEditEnd()
		{
			// The safety net is cleared on every edit end, even when no undo recording is running.
			Session.SessionCurrent.SafeActionHelper_SafetyNet.Clear();
			if (UndoHelper.Undo_RecordingATM)
			{
				if (VR_Editor == null)
				{
					// With no editor control, a blank recorded name is replaced with "__";
					// otherwise the editor control finishes the edit before the undo state
					// completes.
					if (String.IsNullOrWhiteSpace(VR_NameOfVoice_LastRecorded))
					{
						VR_NameOfVoice_LastRecorded = "__";
					}
				}
				else
				{
					VR_Editor.VoiceNameTextBox_NotifyEditEnd();
				}
				UndoHelper.CompleteUndoState();
			}
		}

		/// <summary>
		/// defocuses the input system if safeActionHelper is triggering state change during typing input
		/// </summary>
		private void VoiceName_SafetyBump()
		{
			// Logs the call and then defocuses the input by forcing the mode to Undefined.
			ErrorLogger.LogError_NonFatal_Async_OBSELETE(null, false, "VoiceName_SafetyBump called", null);
			VoiceName_ForceDefocus();
		}
		internal static void VoiceName_ForceDefocus()
		{
			// Setting ProgMode.Undefined with a null argument is how input focus is dropped.
			ModeManager.SetMode(ST.ControlLibrary.ProgMode.Undefined, null);
		}
		#endregion
	}
}
