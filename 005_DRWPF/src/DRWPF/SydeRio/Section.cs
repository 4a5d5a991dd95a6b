using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using ProtoBuf;

using DRWPF.ControlLibrary; //bubble to parent



using DRWPF.HighLevel;

namespace DRWPF.SydeRio
{
	/// <summary>
	/// A dialog within a piece of music
	/// </summary>
	[ProtoContract]
	public class Section : SafeActionObjectDud, IProtoSerialisable_HeirachialPostMod, IDocumentComponent, IBubbleGetParent
	{
		#region Fields

		//Fields
		[ProtoMember(2)]
		public SubRowTitle_ShowWhen SubRowTitleOption;
		public Document_Silverlight ParentDoc;

		private List<Musician_Silverlight> _music;
		/// <summary>
		/// Gets a list of all the musicians in this section
		/// </summary>
		public List<Musician_Silverlight> Music
		{
			get { return _music; }
			private set { _music = value; }
		}
[ProtoMember(1)] 
        public List<Musician_Silverlight> SerMusic
{
	get { return _music; }
	set { _music = value; }
}

		[ProtoMember(3)]
		public bool StartsOnNewPage;

		[ProtoMember(4)]
        public bool IncludeInPublication;

		/// <summary>
		/// The section name that gets displayed on screen
		/// </summary>
		[ProtoMember(5)]
		public string Name;

		/// <summary>
		/// The first bar number to be numbered. Later bars will build upon this.
		/// </summary>
		public ushort Numbering_StartLabellingInBar { get; private set; }
		[ProtoMember(7)]
		public ushort Ser_Numbering_StartLabellingInBar
		{
			get { return Numbering_StartLabellingInBar; }
			set { Numbering_StartLabellingInBar = value; }
		}

		/// <summary>
		/// The number to label Numbering_StartNumberingInBar as.
		/// </summary>
		public ushort Numbering_StartCountingFrom { get; private set; }
		[ProtoMember(8)]
		public ushort Ser_Numbering_StartCountingFrom
		{
			get { return Numbering_StartCountingFrom; }
			set { Numbering_StartCountingFrom = value; }
		}

		/// <summary>
		/// Starting at Numbering_StartNumberingInBar, every how many bars should we insert a numbered X marking
		/// </summary>
		public byte Numbering_Every { get; private set; }
		[ProtoMember(9)]
		public byte Ser_Numbering_Every
		{
			get { return Numbering_Every; }
			set { Numbering_Every = value; }
		}
		
		/// <summary>
		/// The type of section this is - is an orchestra, ballet score, or what?
		/// </summary>
		[ProtoMember(6)]
		public SectionType SectionType;

		public bool NumberBars { get; private set; }
		[ProtoMember(10)]
		public bool Ser_NumberBars
		{
			get { return NumberBars; }
			set { NumberBars = value; }
		}

        private bool _isDisposed = false;
        public bool IsDisposed
        {
	        get { return _isDisposed; }
        }
		#endregion Fields
		#region Events
		//Events
		public event EventHandler MusicianAddedOrRemoved;

		public event EventHandler StaveBracketsChanged;
		#endregion Events

		#region Properties
		//Properties
		public MarkType DefLastBarlineType
		{
			get
			{
				return this.SectionType == SectionType.Opera?
					MarkType.BarlineDouble :
					MarkType.BarlineFinal;
			}
		}

		private bool _connectStavesWithLeftBarline = true;

		/// <summary>
		/// Indicates whether all staves in this section are connected by barlines
		/// </summary>
		public bool ConnectStavesWithLeftBarline
		{
			// A single stave never gets a connecting left barline, whatever the stored setting.
			get { return _connectStavesWithLeftBarline && Music.Count > 1; }
			set
			{
				_connectStavesWithLeftBarline = value;
			}
		}
		#endregion Properties

		public Dictionary<int, XPosCalc2SyncHelper> Syncs = new Dictionary<int, XPosCalc2SyncHelper>();

		#region Constructor
		//Constructor
		public Section() 
        {
			
        }
        public Section(bool startsOnNewPage, SectionType sectType, List<Musician_Silverlight> musos
                         , SubRowTitle_ShowWhen subRowTitleOption, Document_Silverlight parentDoc, string naame)
        {
	        Name = naame;
	        StartsOnNewPage = startsOnNewPage;
	        IncludeInPublication = true;

	        Music = musos;

	        SubRowTitleOption = subRowTitleOption;

	        ParentDoc = parentDoc;

	        SectionType = sectType;

	        Numbering_StartCountingFrom = 1;
	        Numbering_Every = 1;
	        Numbering_StartLabellingInBar = 0;
	        NumberBars = false;

		    //done here, rather than in their differing constructors
	        0.Until(Music.Count).Do(a => Music[a].ParentSection = this);
		}
		#endregion Constructor

		#region Item Fetching
		//Item Fetching

		#region e193915		557487 loops
		/// <summary>
		/// Returns all voices in a specified range of staves
		/// </summary>
		/// <param name="vFrom"></param>
		/// <param name="vTo"></param>
		/// <returns></returns>
		public List<Voice> GetAllVoicesBetween(Voice vFrom, Voice vTo)
		{
			List<Voice> temp = new List<Voice>();
			Musician_Silverlight m1 = vFrom.ParentMuso;
			Musician_Silverlight m2 = vTo.ParentMuso;
			// Whichever of the two staves comes first in the section becomes the top, so callers
			// may pass the voices in either order.
			Musician_Silverlight topMuso = Music.First(a => a == m1 || a == m2); //find which of these occurs first
			if (topMuso == m2) //if 2nd param was lower in stave than 1st
			{
				//swap them around
				m2 = m1;
				m1 = topMuso;

				Voice temp2 = vFrom;
				vFrom = vTo;
				vTo = temp2;
			}


			int index = Music.IndexOf(m1);
			Musician_Silverlight m;
			do
			{
				m = Music[index];
				temp.AddRange(m.GetAllVoicesBetween(vFrom, vTo));
				index++;
			} while (m != m2);

			return temp;
		}
		#endregion e193915		557487 loops


		/// <summary>
		/// Returns all bars in the staves between these two bar numbers
		/// </summary>
		/// <param name="c"></param>
		/// <param name="c2"></param>
		/// <returns></returns>
		public List<Bar> GetAllBarsBetween(Bar c, Bar c2)
		{
			List<Voice> allVs = GetAllVoicesBetween(c.parentVoice, c2.parentVoice);
			int from, to;
			if (c.BarNumber < c2.BarNumber)
			{
				from = c.BarNumber;
				to = c2.BarNumber;
			}
			else
			{
				from = c2.BarNumber;
				to = c.BarNumber;
			}

			List<Bar> temp = new List<Bar>();
			foreach (Voice v in allVs)
			{
				temp.AddRange(v.Bars.SubArray_Ienum(from, to));
			}
			return temp;
		}
		#region e193028	534661 loops
		/// <summary>
		/// Returns all bars of a certain bar number
		/// </summary>
		/// <param name="no"></param>
		/// <returns></returns>
		public IEnumerable<Bar> GetAllBarsOfNumber(int no)
		{
			return GetAllVoices_Ienum().Select(a => a.Bars[no]);
		}
		#endregion e193028	534661 loops

		#region 146952
		/// <summary>
		/// Returns all voices bundled in the musicians who comprise it
		/// </summary>
		/// <returns></returns>
		public IEnumerable<Voice> GetAllVoices_Ienum()
		{
			return Music.SelectMany(a => a.Music);
		}

		public Voice[] GetAllVoices()
		{
			return GetAllVoices_Ienum().ToArray();
		}

		/// <summary>
		/// The lowest MIDI channel that no voice of this section uses, leaving out the drum channel
		/// 9, with no instrument. When every channel is taken, channel 0 is shared and the
		/// instrument of its first voice is returned, so the new voice sounds as the channel does.
		/// </summary>
		public void GetFreeMidiChannel(out byte channel, out DRWPF.Sound.GeneralMidiInstrument? inst)
		{
			var used = new HashSet<byte>(GetAllVoices_Ienum().Select(a => a.GetVoiceSettings().MidiChannel));
			for (byte c = 0; c < 16; c++)
			{
				if (c != 9 && !used.Contains(c))
				{
					channel = c;
					inst = null;
					return;
				}
			}
			channel = 0;
			inst = GetAllVoices_Ienum().Select(a => a.GetVoiceSettings()).First(a => a.MidiChannel == 0).MidiInstrument;
		}
		#endregion

		/// <summary>
		/// Returns all bars of a certain number
		/// </summary>
		/// <param name="barNo"></param>
		/// <returns></returns>
		public Bar[][] GetAllBarsOfNumber_Jagged(int barNo)
		{
			Bar[][] temp = new Bar[Music.Count][];
			for (int i = 0; i < temp.Length; i++)
			{
				temp[i] = Music[i].Music.Select(a => a.Bars[barNo]).ToArray();
			}
			return temp;
		}
		/// <summary>
		/// Counts all voices in this section
		/// </summary>
		/// <returns></returns>
		public int CountAllVoices()
		{
			return Music.Sum(a => a.Music.Count);
		}
		#endregion //Item Fetching

		#region Item Modification
		#region Bar Addition
		/// <summary>
		/// Inserts noBars bars before bar insertAt (at the end when insertAt is the number of bars)
		/// in every voice, in the time signature ts, or the one of the bar before (the first bar
		/// when inserting at the start). Bars appended at the end take over the closing barline.
		/// loc, where the user picked, is already reflected in insertAt. Bars inserted at the start
		/// take over the first bar's clef and opening key signature.
		/// </summary>
		public void AddBars(int noBars, int insertAt, TimeSignature? ts, BeatPickerModeLocation loc = BeatPickerModeLocation.LeftOfRightBarline)
		{
			if (noBars <= 0)
				return;

			Voice[] voices = GetAllVoices();
			bool appendedAtEnd = insertAt == voices[0].Bars.Count;
			if (appendedAtEnd && voices[0].Bars[insertAt - 1].GetRightBarline().Marktype == DefLastBarlineType)
			{
				ChangeBarlineOrCreate(insertAt - 1, LeftOrRight.Right, MarkType.BarLine);
			}

			// The sync helpers are keyed by bar number, so the keys from insertAt on move up first.
			ShiftSyncKeysForward(insertAt, noBars);

			var newBars = new List<Bar>(noBars * voices.Length);
			foreach (Voice v in voices)
			{
				TimeSignature newTS = ts ?? v.Bars[insertAt == 0 ? 0 : insertAt - 1].TimeSig;
				Bar prev = insertAt == 0 ? null : v.Bars[insertAt - 1];
				Bar next = appendedAtEnd ? null : v.Bars[insertAt];

				bool suppressSnapShot = v.Bars.EventSuppressed;
				v.Bars.SuppressEvents(true);
				for (int i = 0; i < noBars; i++)
				{
					Bar b = new Bar(insertAt + i, newTS, v);
					v.Bars.Insert(insertAt + i, b);
					if (prev != null)
						prev.SetNextBar(b);
					prev = b;
					newBars.Add(b);
				}
				prev.SetNextBar(next);
				// Every later bar moves up by the number inserted.
				for (int j = insertAt + noBars; j < v.Bars.Count; j++)
				{
					v.Bars[j].SetBarNo(j, false);
				}
				v.Bars.SuppressEvents(suppressSnapShot);
			}

			// As GenerateVoice makes its bars: calculator, visual representation, key signatures,
			// then barlines.
			foreach (Bar b in newBars)
			{
				Voice v = b.parentVoice;
				v.ParentMuso.SetupXPosCalculator(v.VoiceGroup, v, b.BarNumber);
				GR.BarVRGenerator(this, b);
				if (b.BarNumber == 0)
				{
					// The first bar must open with a clef, so the old first bar's moves to it. The
					// clef in force there stays the same, so its removal updates no key signature.
					Bar oldFirst = v.Bars[noBars];
					Mark clef = oldFirst.MyMarks.Marks.First(a => a.Marktype.IsClef());
					b.AddMark((Mark)clef.DeepClone(), false);
					oldFirst.KeySigManager.suppressListening_Clefs = true;
					oldFirst.RemoveMark(clef);
					oldFirst.KeySigManager.suppressListening_Clefs = false;
				}
				b.KeySigManager.Setup();
				if (b.BarNumber == 0)
				{
					// The opening key signature moves with the clef: set on the new first bar, it
					// replaces the C major that Setup put there and the old first bar's becomes surplus.
					Mark ks = v.Bars[noBars].MyMarks.Marks.FirstOrDefault(a => a is KeySignature && a.beat.BeatSmallerThan(1));
					if (ks != null)
					{
						b.AddMark((Mark)ks.DeepClone(), false);
						v.Bars[noBars].RemoveMark(ks);
					}
				}
				b.GenerateBarlines(b.NextBar == null);
			}
			// A bar whose time signature now differs from the one before it shows it.
			foreach (Bar b in newBars.Concat(newBars.Where(a => a.NextBar != null && a.NextBar.BarNumber == insertAt + noBars).Select(a => a.NextBar)))
			{
				b.VR.RefreshTimeSignatureMark();
			}

			RefreshVoltas_BarAdded(noBars, insertAt);
			RefreshBarNumbers();
		}

		/// <summary>
		/// Moves every sync key from barNo on up by noBars, leaving those bar numbers free.
		/// </summary>
		protected void ShiftSyncKeysForward(int barNo, int noBars)
		{
			// Keys are moved in descending order, so each target key is already free when it is
			// added.
			foreach (int k in Syncs.Keys.Where(a => a >= barNo).OrderByDescending(a => a).ToArray())
			{
				XPosCalc2SyncHelper val = Syncs[k];
				Syncs.Remove(k);
				Syncs.Add(k + noBars, val);
			}
		}
		#endregion

		#region Bar Deletion/Loss
		public void RemoveBars(Bar[] barsToChange)
		{
			RemoveBars(barsToChange.Select(a => a.BarNumber), false);
		}
		public void RemoveBars(IEnumerable<int> barsToChange, bool moveBarlinksBack)
		{
			//number of bars must be Interacted with in increasing order, so that 
			IOrderedEnumerable<int> intRanges = barsToChange.Distinct().OrderBy(a => a);

			var allBarranges = new List<Bar[]>();

			foreach (int barNo in intRanges)
			{
				// Each entry is a vertical slice: the bar at this number in every voice of every
				// stave.
				allBarranges.Add(GetAllVoices().Select(a => a.Bars[barNo]).ToArray());
			}


			foreach (Bar[] currGroup in allBarranges)
			{
				RemoveBars_Sub3(currGroup, moveBarlinksBack);
			}



			RefreshBarNumbers();
		}
		/// <summary>
		/// Removes a vertical group of bars. WPFSAFE
		/// </summary>
		/// <param name="currGroup"></param>
		/// <param name="moveBarlinksBack"></param>
		protected void RemoveBars_Sub3(Bar[] currGroup, bool moveBarlinksBack)
		{
            RemoveBars_Sub3_Rangings(currGroup);

			// The following bars are captured before removal, because removal clears NextBar on
			// the removed bars.
			Bar[] oldNextBars = currGroup.Select(a => a.NextBar).ToArray();

			RemoveBars_Sub3_TimeSigs(currGroup);
			RemoveBars_Sub3_Clefs(currGroup);
			RemoveBars_Sub3_KSs(currGroup);
			RemoveBars_Sub3_Barlines(currGroup);
            // The sync helpers are keyed by bar number, so they are shifted down to stay aligned
            // with the renumbered bars.
            ShiftSyncKeysBack(currGroup.First().BarNumber);
            RemoveBars_Sub3_DropLine(currGroup, moveBarlinksBack);

			//order is important here as some of the above methods rely on the state not being disposed.
			currGroup.ForEach(a => a.Dispose());

			RemoveBars_Sub3_RemoveEtc(currGroup);

			// The slices are vertical, so when the first bar has no following bar none of them do.
			if (oldNextBars[0] != null)
			{
				oldNextBars.ForEach(a => a.KeySigManager.NotifyPrevBarDeleteComplete());
			}

			// Voltas are refreshed around the removed position only after relinking, so the
			// neighbouring bars are already adjacent.
			RefreshVoltas_BarRemoved(currGroup.First().BarNumber);
		}

		private void RemoveBars_Sub3_DropLine(Bar[] currGroup, bool moveBarlinksBack)
		{
            //Technique for dropping barlines
            if (currGroup.First().PrevBar != null)
            {
                if (currGroup.First().MyMarks.Marks.Any(a => a.Marktype == MarkType.DropStaveFromBar))
                {
                    currGroup.ForEach(a => a.PrevBar.AddMark(new Mark(MarkType.DropStaveFromBar, a.PrevBar.TimeSig.EndOfBar, 0, this.GetSession()), false));
                }
            }
            if (moveBarlinksBack && currGroup.First().PrevBar != null)
            {
                if (currGroup.First().MyMarks.Marks.Any(a => a.Marktype == MarkType.BarlineConnectPrev))
                {
                    currGroup.ForEach(a => a.PrevBar.AddMark(new Mark(MarkType.BarlineConnectPrev, a.PrevBar.TimeSig.EndOfBar, 0, this.GetSession()), false));
                }
            }
		}

		protected void RemoveBars_Sub3_Rangings(Bar[] currGroup)
	        {
            //we take all ranging marks from cbar that start or end on a cbar; those who start
	            //from jar are join to the end 



            var newLTMs = new List<TextMark>(currGroup.Length); //the text marks that say who it's from
            var newRTMs = new List<TextMark>(currGroup.Length); //text marks that say who it's until

            foreach (Bar curr in currGroup)
            {
                //do new text, instead, on each bar for Mutually Dependent, some-standalone, those which still exist here
                  RemoveBars_Sub3_Rangings_FromBar(ref newLTMs, curr);
                  RemoveBars_Sub3_Rangings_ToBar(ref newRTMs, curr);
            }
	        }
		#region Remove Rangings
	        protected void RemoveBars_Sub3_Rangings_FromBar(ref List<TextMark> newLTMs, Bar curr)
	        {
		        var rangings = curr.MyMarks.Marks.OfType<Mark_Ranging>()
		            .Where(a => SymbolAndEnumMethods.IsStandalone(a.Marktype) && (!SymbolAndEnumMethods.DeletesWithMutualTextMark(a.Marktype) || a.Marktype == MarkType.TextMarkDash))
		            .Where(a => a.Bar_Left == curr && a.Bar_Right != curr)
		            // A lyric dash's mutual group is its whole lyric line: it takes the pieces of that one dash.
		            .Select(a => a.GetMutualAOIDependants_MarkType_All().Where(b => a.Marktype != MarkType.TextMarkDash || b is Mark_Ranging r && r.Bar_Left == a.Bar_Left && r.BeatFromInLeftBar == a.BeatFromInLeftBar).ToArray()).ToArray();

		        foreach (MusObj_MarkType[] mutualsGroup in rangings)
		        {
			        Mark_Ranging first = mutualsGroup.First(a => a is Mark_Ranging) as Mark_Ranging;
			        Bar barAfter = first.Bar_Left.NextBar;
			        float beat;
			        float beatTo;
			        TextMark oldLTM = first.TmRight;
			        if (SymbolAndEnumMethods.IsAllowedBeforeBeat1_Always(first.Marktype))
			        {
				        if (SymbolAndEnumMethods.MarkTypesAreRelated(first.Marktype, MarkType.VoltaBrackSnip))
				        {
					        beat = 0;
					        beatTo = 0;
				        }
				        else
				        {
					        beat = 0;
					        beatTo = 0;
				        }
			        }
			        else
			        {
				        beat = 1;
				        beatTo = 1;
			        }


			        // The range would shrink to nothing inside the next bar, so the whole group is
			        // dropped instead of being rebuilt; a lyric dash goes with its syllable in the removed bar.
			        if (first.Marktype == MarkType.TextMarkDash || barAfter == first.Bar_Right && first.BeatToInRightBar.BeatEquals(beatTo)) //range contained within a single bar - nothing to recalc
			        {
				        DisposeMutualsGroup(curr, mutualsGroup);
				        continue;
			        }


			        // The old group is unlinked before its members are removed, so removing one
			        // member does not take the others with it.
			        MusObj_MarkType.BreakMutuallyDependentGroup_Safe(first);

			        MusObj_MarkType ltm = mutualsGroup.FirstOrDefault(a => a is TextMark && a.ParentBar == first.Bar_Left);

			        List<MusObj_MarkType> newList = new List<MusObj_MarkType>(mutualsGroup.Length);
			        List<MusObj_MarkType> others = new List<MusObj_MarkType>();


			        TextMark TM_Nearer = null;
			        if (ltm != null)
			        {
				        TextMark tm = (TextMark) ltm;
				        TM_Nearer = new TextMark(tm.Text, tm.TMType, first.line, beat, null, ParentDoc.SessionCurrent);
				        TM_Nearer.AutoArrangePriority = first.AutoArrangePriority;
				        newList.Add(TM_Nearer);
				        newLTMs.Add(TM_Nearer);
				        // created new textmark - get rid of old one in the future from list o played with stuff
				        others.Add(tm);
			        }



			        // The range now starts in the bar after the removed one, at beat 0 for marks
			        // allowed before beat 1 and otherwise at beat 1, and keeps its original end.
			        Mark_Ranging mr = new Mark_Ranging(first.Marktype, first.line, curr.NextBar, beat,
			            first.Bar_Right, first.BeatToInRightBar, curr.NextBar, null);

			        if (first.TextMarksAllowed)
				        mr.SetTM(first.TmRight, LeftOrRight.Right, false, true, false);


			        newList.Add(mr);
			        // Members in the removed bar, and the ranging part in the following bar, are
			        // replaced by the new objects. Everything else in the group is kept.
			        others.AddRange(mutualsGroup.Where(a => a.ParentBar == first.Bar_Left || (a is Mark_Ranging && a.ParentBar == first.Bar_Left.NextBar)));

			        others.ForEach(a =>
			        {
				        if (!a.IsDisposed)
					        a.ParentBar.RemoveItem(a, true);
			        });
			        newList.AddRange(mutualsGroup.Except(others));

			        var atEnd = newList.Where(a => a is Mark_Ranging).Select(a => a as Mark_Ranging);
			        foreach (Mark_Ranging ar in atEnd)
			        {
				        ar.SetBarsAndBeat(curr.NextBar, beat, ar.Bar_Right, ar.BeatToInRightBar);
				        if (ar.TextMarksAllowed)
				        {
					        if (oldLTM != null && !oldLTM.IsDisposed)
					        {
						        ar.SetTM(oldLTM, LeftOrRight.Right, false, false, true);
					        }
					        ar.SetTM(TM_Nearer, LeftOrRight.Left, false, true, false);
				        }
			        }

			        MusObj_MarkType.MakeMutuallyDependent(newList, false, false);
			        if (TM_Nearer != null)
				        curr.NextBar.AddTextMark(TM_Nearer);
			        curr.NextBar.AddMark(mr, false);
		        }
	        }
	        protected void RemoveBars_Sub3_Rangings_ToBar(ref List<TextMark> newRTMs, Bar curr)
	        {
		        var rangings =
			        curr.MyMarks.Where(a => a is Mark_Ranging)
			            .Select(a => (Mark_Ranging) a).Where(a => a.Bar_Left != curr && a.Bar_Right == curr)
			            // A lyric dash's mutual group is its whole lyric line: it takes the pieces of that one dash.
			            .Select(a => a.GetMutualAOIDependants_MarkType_All().Where(b => a.Marktype != MarkType.TextMarkDash || b is Mark_Ranging r && r.Bar_Left == a.Bar_Left && r.BeatFromInLeftBar == a.BeatFromInLeftBar).ToArray()).ToArray();


		        foreach (MusObj_MarkType[] mutualsGroup in rangings)
		        {
			        Mark_Ranging first = mutualsGroup.First(a => a is Mark_Ranging) as Mark_Ranging;
			        TextMark oldRTM = first.TmLeft;



			        Bar oldBarBefore = first.Bar_Right.PrevBar;
			        float beatTo;
			        bool pTo = true;
			        // MoveRangingMark_GetBeatTo reports through pTo whether the range would
			        // collapse once its end moves into the previous bar. In that case the group is
			        // disposed and not rebuilt.
			        curr.PrevBar.MoveRangingMark_GetBeatTo(
				        mutualsGroup.First(a => a.ParentBar == curr && a is Mark_Ranging) as Mark_Ranging, out pTo,
				        out beatTo);

			        if (pTo)
			        {
				        DisposeMutualsGroup(curr, mutualsGroup);
				        continue;
			        }


			        // The rest of a lyric dash's line is unlinked with it, and linked again with the new piece.
			        MusObj_MarkType[] line = first.GetMutualAOIDependants_MarkType_All().Except(mutualsGroup).ToArray();
			        MusObj_MarkType.BreakMutuallyDependentGroup_Safe(first);

			        TextMark tm = mutualsGroup.OfType<TextMark>().Where(a => a.ParentBar == first.Bar_Right)
			                                  .Max_Safe(a => true, a => a.beat);

			        List<MusObj_MarkType> newList = new List<MusObj_MarkType>(mutualsGroup.Length);



			        TextMark toTm = null;
			        if (tm != null)
			        {
				        toTm = new TextMark(tm.Text, TextMarkType.Right, first.line,
					        beatTo, null, ParentDoc.SessionCurrent);
				        // A fixed arrange priority is given to the new right-hand text mark.
				        toTm.AutoArrangePriority = 250;
				        newList.Add(toTm);
				        newRTMs.Add(toTm);
			        }


			        Mark_Ranging mr;
			        if (first.TextMarksAllowed)
			        {
				        mr = new Mark_Ranging(first.Marktype, first.line, first.Bar_Left,
					        first.BeatFromInLeftBar, oldBarBefore, beatTo, oldBarBefore, null);
				        mr.SetTM(first.TmLeft, LeftOrRight.Left, false, true, false);
			        }
			        else
			        {
				        mr = new Mark_Ranging(first.Marktype, first.line, first.Bar_Left,
					        first.BeatFromInLeftBar, oldBarBefore, beatTo, oldBarBefore, first.parents);
			        }
			        mr.SetDontDraw_AllFlags(first.DontDraw_Flags, false);


			        newList.Add(mr);
			        MusObj_MarkType[] others = mutualsGroup.Where(a => a.ParentBar == first.Bar_Right || (a is Mark_Ranging && a.ParentBar == first.Bar_Right.PrevBar)).ToArray();
			        others.ForEach(a => a.ParentBar.RemoveItem(a, true));
			        newList.AddRange(mutualsGroup.Except(others));

			        var atEnd = newList.Where(a => a is Mark_Ranging).Select(a => a as Mark_Ranging);
			        foreach (Mark_Ranging ar in atEnd)
			        {
				        ar.SetBarsAndBeat(ar.Bar_Left, ar.BeatFromInLeftBar, oldBarBefore, beatTo);
				        if (ar.TextMarksAllowed)
				        {
					        if (oldRTM != null && !oldRTM.IsDisposed)
					        {
						        ar.SetTM(oldRTM, LeftOrRight.Left, false, false, true);
					        }
					        ar.SetTM(toTm, LeftOrRight.Right, false, true, false);
				        }
			        }

			        MusObj_MarkType.MakeMutuallyDependent(newList.Concat(line), false, false);
			        if (toTm != null)
				        oldBarBefore.AddTextMark(toTm);
			        oldBarBefore.AddMark(mr, false);
		        }
	        }
		#endregion Remove Rangings

		protected static void DisposeMutualsGroup(Bar currB, MusObj_MarkType[] mutualsGroup)
		{
			foreach (MusObj_MarkType musObj_MarkType in mutualsGroup)
			{
				// The parent is read once before the inner loop, because disposing the group
				// changes ParentBar. Groups lying wholly in the bar being removed are left for
				// that bar's own disposal.
				Bar WillBeDisposedIn = musObj_MarkType.ParentBar; //don't put ParentBar inside the loops!
				if (!musObj_MarkType.IsDisposed && WillBeDisposedIn.BarNumber != currB.BarNumber)
					// Disposing one member may dispose its partners with it, so those are skipped.
					mutualsGroup.Where(a => !a.IsDisposed).ForEach(
						a =>
						{
							Bar WillBeDisposedInInner = a.ParentBar;
							WillBeDisposedInInner.VR.StartSafeAction(UndoLevel.Bar, SafeActionType.InternalOnly);
							a.DeepDispose();
							WillBeDisposedInInner.VR.EndSafeAction();
						});
			}
		}

		/// <summary>
		/// Removes a sync key, then moves everything after it back one
		/// </summary>
		/// <param name="barNo"></param>
		protected void ShiftSyncKeysBack(int barNo)
		{
			// For example, with keys 3, 5 and 6, removing 3 leaves 4 and 5. Keys are moved in
			// ascending order, so each target key is already free when it is added.
			Syncs.Remove(barNo);
			// The upper bound falls back to barNo when no keys remain, so the loop body never
			// runs.
			for (int k = Syncs.Keys.DefaultIfEmpty(barNo).Max(), j = barNo + 1; j <= k; j++)
			{
				XPosCalc2SyncHelper val;
				if (!Syncs.TryGetValue(j, out val))
					continue;
				Syncs.Remove(j);
				Syncs.Add(j - 1, val);
			}
		}
		protected void RemoveBars_Sub3_TimeSigs(Bar[] currGroup)
		{
			foreach (Bar currBar in currGroup)
			{
				// This return ends the whole method, not just this voice. It is only reached at
				// the last bar, which is the same for every voice in the slice.
				if (currBar.NextBar == null)
					return;

				bool differsFromNext = !currBar.TimeSig.Equals(currBar.NextBar.TimeSig);

				//if this bar starts a time signature that carries on into the next bar
				if (!differsFromNext && (currBar.PrevBar == null || !currBar.TimeSig.Equals(currBar.PrevBar.TimeSig)))
				{
					currBar.NextBar.VR.StartSafeAction_InternalOnly();
					currBar.NextBar.AddMark(new Mark(currBar.NextBar.TimeSig, ParentDoc.SessionCurrent), false);
					currBar.NextBar.VR.EndSafeAction();
				}
				else if (currBar.PrevBar != null && !currBar.TimeSig.Equals(currBar.PrevBar.TimeSig) &&
				         currBar.PrevBar.TimeSig.Equals(currBar.NextBar.TimeSig))
				{
					Mark m = currBar.NextBar.MyMarks.Marks.FirstOrDefault(a => a.Marktype == MarkType.TimeSig);
					if (m == null)
					{
						ErrorLogger.LogError_NonFatal_Async_OBSELETE(null
						                                             ,
						                                             true,
						                                             @"KNOWN ISSUE #196873 - No TS despite " +
						                                             @"TS change. Crash avoided");
					}
					else
					{
						currBar.NextBar.VR.StartSafeAction_InternalOnly();
						currBar.NextBar.RemoveMark(m);
						currBar.NextBar.VR.EndSafeAction();
					}
				}
			}
		}
		protected void RemoveBars_Sub3_Clefs(Bar[] currGroup)
		{
			if (currGroup.First().NextBar == null)
				return;

			foreach (Bar currBar in currGroup)
			{
				// The next bar already opens with its own clef, so nothing carries over.
				if (currBar.NextBar.MyMarks.Marks.Any(a => a.Marktype.IsClef() && a.beat.BeatEquals(0.1f)))
					continue;

				// This is the clef in force at the end of the removed bar, which the following
				// music was written in.
				Mark prevBarTypeMark = currBar.GetPrevClef(currBar.TimeSig.EndOfBar, null, false);

				if (currBar.PrevBar == null)
				{
					// With no previous bar, the clef is copied to the start of the next bar, at
					// beat 0.1.
					Mark moveTo = (Mark) prevBarTypeMark.DeepClone();
					moveTo.SetBeat(0.1f, true);
					currBar.VR.StartSafeAction_InternalOnly();
					currBar.NextBar.AddMarkAndAllDependents(moveTo, false);
					currBar.VR.EndSafeAction();

					continue;
				}

				Mark otherBarTypeMark = currBar.PrevBar.GetPrevClef(currBar.PrevBar.TimeSig.EndOfBar, null, false);
				// If the clef in force differs from the one the previous bar ends with, a clef
				// change is added just before that bar's end, so the following music keeps its
				// clef.
				if (otherBarTypeMark.Marktype != prevBarTypeMark.Marktype || otherBarTypeMark.line != prevBarTypeMark.line)
				{
					Mark newMark = (Mark) prevBarTypeMark.DeepClone();
					// The small offset keeps the clef before the end-of-bar barline position.
					newMark.SetBeat(currBar.PrevBar.TimeSig.EndOfBar - 0.0011000001f, true);
					currBar.PrevBar.VR.StartSafeAction_InternalOnly();
					currBar.PrevBar.AddMark(newMark, false);
					currBar.PrevBar.VR.EndSafeAction();
				}
			}
		}

		protected static void RemoveBars_Sub3_KSs(Bar[] currGroup)
		{
			if (currGroup.First().NextBar == null)
				return;

			foreach (Bar currBar in currGroup)
			{
				// Key signature managers of the following bars are warned before the bar goes away
				// and told in RemoveBars_Sub3 once the bars are unlinked.
				currBar.NextBar.KeySigManager.NotifyPrevBarAboutToBeDeleted();
			}
		}

		protected void RemoveBars_Sub3_Barlines(Bar[] currGroup)
		{
			Bar one = currGroup.First();
			Mark curRB = one.GetRightBarline();
			// The removed bar's right barline is carried onto the previous bar when that bar has
			// no left barline on the removed bar, and either the previous bar already ends in a
			// double line, or the removed bar ended the piece with a final barline and the
			// previous bar's barline is not a repeat or volta ending.
			bool CreateBarlineBeforeToRight = 
				one.PrevBar != null && one.GetLeftBarline() == null && 
				(one.PrevBar.GetRightBarline().Marktype == MarkType.BarlineDouble || 
				(one.PrevBar.GetRightBarline().Marktype != MarkType.BarlineEnd_Volta && 
				one.PrevBar.GetRightBarline().Marktype != MarkType.BarlineRepeatEnd 
				&& curRB.Marktype == MarkType.BarlineFinal));
			if (CreateBarlineBeforeToRight)
			{
				foreach (Bar b in currGroup.Select(a => a.PrevBar))
				{
					Mark newBarline = new Mark(curRB.Marktype, b.TimeSig.EndOfBar, ParentDoc.SessionCurrent, b.parentVoice.settings);
					b.AddMark(newBarline, false);
				}
			}

			// Removing the last bar makes the previous bar the end of the row. A barline that
			// cannot close a row is split, and only the part kept on that bar is applied.
			if (one.NextBar == null)
			{
				MarkType prevBarlineType = one.PrevBar.GetRightBarline().Marktype;

				if (!SymbolAndEnumMethods.BarlineSuituableForRightEndOfRow(prevBarlineType))
				{
					MarkType A;
					MarkType B;

					SymbolAndEnumMethods.SplitBarline(
						prevBarlineType, 
						MarkType.BarlineFinal, out A, out B);


					foreach (Bar b in currGroup.Select(a => a.PrevBar))
					{
						Mark newBarline = new Mark(A, b.TimeSig.EndOfBar, ParentDoc.SessionCurrent, b.parentVoice.settings);
						b.AddMark(newBarline, false);
					}
				}

			}
		}

		protected static void RemoveBars_Sub3_RemoveEtc(Bar[] currGroup)
		{
			foreach (Bar currBar in currGroup)
			{
				// Event suppression is restored to its earlier state so that nested callers keep
				// their own suppression.
				bool suppressSnapShot = currBar.parentVoice.Bars.EventSuppressed;
				currBar.parentVoice.Bars.SuppressEvents(true);

				currBar.parentVoice.Bars.Remove(currBar);
				// The gap in printed numbers between this bar and the next is taken off every
				// later bar, so the printed numbering stays continuous.
				int beatShift = (currBar.NextBar == null
					? 0
					: currBar.NextBar.barNoPrintable - currBar.barNoPrintable);

				Bar nextBar = currBar.NextBar;
					currBar.SetNextBar(null);
				if (currBar.PrevBar != null)
				{
					currBar.PrevBar.SetNextBar(nextBar);
				}


				// The bar was already removed from the list, so from its old index on every bar
				// moves down by one.
				for (int j = currBar.BarNumber; j < currBar.parentVoice.Bars.Count; j++)
				{
					currBar.parentVoice.Bars[j].SetBarNo(j, false);
					currBar.parentVoice.Bars[j].barNoPrintable -= beatShift;
				}
				currBar.parentVoice.Bars.SuppressEvents(suppressSnapShot);
			}
		}
		#endregion Bar Deletion/Loss

		//musician additions/removal
		/// <summary>
		/// Adds a new Musician_Silverlight to this section
		/// </summary>
		/// <param name="name"></param>
		public Musician_Silverlight AddNewMusician(string name)
		{
			var newMuso = new Musician_Silverlight(name, this);
			Music.Add(newMuso);
            OnStavesAddedOrRemoved();

			return newMuso;
		}

		/// <summary>
		/// Inserts a Musician_Silverlight at the specified position in this Section
		/// </summary>
		/// <param name="insertLocation"></param>
		/// <param name="ms"></param>
		public void InsertMusician(int insertLocation, Musician_Silverlight ms)
		{
			Music.Insert(insertLocation, ms);
			OnStavesAddedOrRemoved();
		}


		#region RemoveMusician
		/// <summary>
		/// UNSAFE. Removes a Musician_Silverlight from this section.
		/// 
		/// Assumes no safe actions currently active. Ensure this is the case.
		/// </summary>
		/// <param name="musician_Silverlight"></param>
		/// <param name="dispose"></param>
		public void RemoveMusician_Unsafe(Musician_Silverlight musician_Silverlight, bool dispose)
		{
			if (dispose) musician_Silverlight.DeepDispose();
			Music.Remove(musician_Silverlight);
			if (!IsDisposed)
				if (Music.Any())
					foreach (Bar bar in Music[0].Music[0].Bars)
						bar.RequestActionOnSafeActionCompleted(SafeActionTasks.Perform_BarOnlyUpdate, null, UndoLevel.Bar);
			OnStavesAddedOrRemoved();
		}

		private void OnStavesAddedOrRemoved()
		{
			if (MusicianAddedOrRemoved != null)
				MusicianAddedOrRemoved(this, null);
		}
		#endregion RemoveMusician
		//attachment stuf
		public void HookUpNewXposCalculator(XPosCalculator2 x, int barNo)
		{
			var sync = GetSync(barNo);
			sync.AddCalc(x);
		}

		internal void UpdateLeftBarline_Do(int barNo)
		{
			// Only the first voice of each stave is inspected. Left barlines are decided per bar
			// position across all staves.
			Bar[] bars = Music.Select(stave => stave.Music[0].Bars[barNo])
				.ToArray();


			if (barNo > 0)
			{
				Bar barBefore = Music[0].Music[0].Bars[barNo - 1];

				MarkType prevBarsRightBarline = barBefore.GetRightBarline_WPFSafe().Marktype;

				// Any undrawn-free point mark before beat 0.3 at the start of a bar means a left
				// barline is wanted. The previous right barline is split only where a stave
				// requires it.
				if (bars.Any(b => b.MyMarks.Marks.Any(a => !a.DontDraw_IgnoreViewSettings
				                                           && a.beat.BeatSmallerThan(0.3f) &&
				                                           a.beat_to.BeatEquals(a.beat))))
				{
					//if adding barline, and in other bars there are barlines or plainsusbols... do it
					if (bars.Any(stave => stave.PrevBar.RightBarlineShouldBeSplit(prevBarsRightBarline)))
					{
						ChangeBarlineOrCreate(barNo - 1, LeftOrRight.Right, prevBarsRightBarline);
					}
				}
				else
				{
					//if we removing, that is
					if (bars[0].GetLeftBarline() != null)
					{
						this.GetSection().MergeLeftBarlineIfRequired_US(barNo);
					}
				}
			}
		}
		internal void SetRightBarlineBasedOnKS_Do(int barNo)
		{
			Bar mainBar = Music[0].Music[0].Bars[barNo];
			Bar[] nonMainBars = Music.Select(stave => stave.Music[0].Bars[barNo])
				.ToArray();


			MarkType currmt = mainBar.GetRightBarline().Marktype;
			foreach (Bar b in nonMainBars)
			{
				int prevKS_Index;
				float beat;
				b.KeySigManager.GetNextKSChange(b.TimeSig.EndOfBar, out prevKS_Index, out beat);

				// A double barline followed by a key signature change at the start of the next bar
				// becomes a dotted double.
				if(currmt == MarkType.BarlineDouble && prevKS_Index == barNo+1 && beat.BeatEquals(0.2f))
				{
					this.GetSection().ChangeBarlineOrCreate(barNo, LeftOrRight.Right, MarkType.BarlineDottedDouble);
					break;
				}

			}
		}


		public void ChangeBarlineOrCreate(int barNo, LeftOrRight which, MarkType mt)
		{
			Bar thisBar = Music[0].Music[0].Bars[barNo];

			MarkType actualMT_1 = MarkType.Plainsymbol;
			MarkType actualMT_2 = MarkType.Plainsymbol;
			bool b1Changed = false;
			bool b2Changed = false;

			int b1;
			int b2;
			if (which == LeftOrRight.Right)
			{
				//change barline32 on this barno
				b1Changed = true;
				b1 = barNo;
				b2 = barNo+1;

				// When any stave needs the barline split, the part that fits stays on this bar's
				// right and the rest becomes the next bar's left barline.
				if(Music.Any(a=>a.Music[0].Bars[barNo].RightBarlineShouldBeSplit(mt)))
				{
					//if this is too big and there are smaller barlines in the other staves, split
					SymbolAndEnumMethods.SplitBarline(mt, thisBar.GetRightBarline().Marktype, out actualMT_1, out actualMT_2);
					b2Changed = true;
				}
				else
				{
					actualMT_1 = mt;
				}
			}
			else      //which = Left
			{
				// Either the new type is placed as a separate left barline, or it is merged into
				// the previous bar's right barline.
				if (Music.Any(a => a.Music[0].Bars[barNo].PrevBar.RightBarlineShouldBeSplit(mt)))
				{
					b2Changed = true;
					actualMT_2 = mt;
				}
				else
				{
					//else `meet` mt and this barline and change that
					b1Changed = true;
					actualMT_1 = SymbolAndEnumMethods.MergeBarline(thisBar.PrevBar.GetRightBarline_WPFSafe().Marktype, mt);
				}
				b2 = barNo;
				b1 = barNo - 1;
			}








			if(b1Changed)
				ChangeBarline(b1, LeftOrRight.Right, actualMT_1);

			if(b2Changed)
			{
				if( Music[0].Music[0].Bars[b2].GetLeftBarline() == null)
				{
					AddBarline_Left(b2, actualMT_2);
				}
				else
				{
					ChangeBarline(b2, LeftOrRight.Left, actualMT_2);
				}
			}
		}
		private void ChangeBarline(int barNo, LeftOrRight which, MarkType mt)
		{
			foreach (Voice v in Music.Select(a => a.Music[0]))
			{
				Bar thisBar = v.Bars[barNo];
				Mark barline = which == LeftOrRight.Left
					? thisBar.GetLeftBarline()
					: thisBar.GetRightBarline();
				if (barline.Marktype != mt)
				{
					thisBar.VR.StartSafeAction(UndoLevel.Bar, SafeActionType.InternalOnly);
					barline.Marktype = mt;
					thisBar.VR.EndSafeAction();
				}
			}
		}

		private void AddBarline_Left(int barNo, MarkType mt)
		{
			foreach (Voice v in GetAllVoices())
			{
				Bar thisBar = v.Bars[barNo];
				thisBar.VR.StartSafeAction(UndoLevel.Bar, SafeActionType.InternalOnly);
				
				// Beat 0.3 is the left barline position, matching the threshold tested in
				// UpdateLeftBarline_Do.
				Mark newBarline = new Mark(mt, 0.3f, thisBar.GetSession(), thisBar.parentVoice.settings);
				thisBar.AddMark(newBarline, false);
				thisBar.VR.EndSafeAction();
			}
		}
		internal void MergeLeftBarlineIfRequired_US(int barHoldingLeftBarline)
		{
			Bar holdingBar = Music[0].Music[0].Bars[barHoldingLeftBarline];
			Mark leftBarline = holdingBar.GetLeftBarline();
			MarkType barBeforeRightBarline = holdingBar.PrevBar == null ? MarkType.Plainsymbol : holdingBar.PrevBar.GetRightBarline_WPFSafe().Marktype;
			// The left barline is folded back into the previous right barline only when no stave
			// needs them kept apart.
			if (barHoldingLeftBarline > 0 && leftBarline != null
				&& !Music.Any(a => a.Music[0].Bars[barHoldingLeftBarline - 1].RightBarlineShouldBeSplit(barBeforeRightBarline)))
			{
				//this is B if we are merging left barline
				MarkType mergedBarline = SymbolAndEnumMethods.MergeBarline(barBeforeRightBarline, leftBarline.Marktype);

				//get rid of A if we are merging left barline
				foreach (Voice v in GetAllVoices())
				{
					Bar thisBar = v.Bars[barHoldingLeftBarline];
					Mark leftBarline2 = thisBar.GetLeftBarline();
					if (leftBarline2 != null)
						thisBar.RemoveMark(leftBarline2, true);
				}
				ChangeBarline(barHoldingLeftBarline - 1, LeftOrRight.Right, mergedBarline);
			}
		}

		public List<Pair_Range_int> GetConnBarlineRanges(int startAtMuso, int endAtMusoInclusive)
		{
			List<Pair_Range_int> output = new List<Pair_Range_int>();


			if (Music.Count > 1)
			{
				int thisStart = startAtMuso;
				// Each maximal run of staves joined to the one above becomes one range, and a
				// single stave is never reported as a range. For example, with staves 1 and 2
				// joined to their predecessor and stave 3 not, the result is [0,2].
				for (int i = startAtMuso + 1; i <= endAtMusoInclusive; i++)
				{
					if (!Music[i].ConnectBarlinesWithMusoAbove)
					{
						int thisStop = i - 1;
						if ((thisStop - thisStart) > 0)
							output.Add(new Pair_Range_int(thisStart, thisStop));
						thisStart = i;
					}
					else if (i == endAtMusoInclusive)
					{
						int thisStop = i;
						if ((thisStop - thisStart) > 0)
							output.Add(new Pair_Range_int(thisStart, thisStop));
					}
				}
			}


			return output;
		}

		public bool StaveHasConnBarline(Musician_Silverlight m)
		{
			int staveIndex = Music.IndexOf(m);
			return StaveHasConnBarline(staveIndex);
		}
		private bool StaveHasConnBarline(int staveIndex)
		{
			if (Music.Count < 2)
				return false;
			if (staveIndex < (Music.Count - 1) && Music[staveIndex + 1].ConnectBarlinesWithMusoAbove)
				return true;
			if (staveIndex > 0 && Music[staveIndex].ConnectBarlinesWithMusoAbove)
				return true;
			return false;
		}
		#endregion Item Modification

		#region IDocumentComponent
		UndoLevel IDocumentComponent.GetUndoLevel()
		{
			return UndoLevel.Section;
		}

		IDocumentComponent IDocumentComponent.GetParent()
		{
			return ParentDoc;
		}

		IEnumerable<IDocumentComponent> IDocumentComponent.GetChildrenDocComponents()
		{
			return Music;
		}
		#endregion IDocumentComponent

		#region IBubbleGetParent
		IBubbleGetParent IBubbleGetParent.GetBubbleParent()
		{
			return ParentDoc;
		}

		#endregion

		public XPosCalc2SyncHelper GetSync(int barNo)
		{
			// A sync helper is created on first request for a bar, so every bar number asked for
			// has one.
			if (Syncs.ContainsKey(barNo))
				return Syncs[barNo];
			else
			{
				XPosCalc2SyncHelper toRet = new XPosCalc2SyncHelper(ParentDoc.SessionCurrent.P.minDistBetweenQuarters);
				Syncs.Add(barNo, toRet);
				return toRet;
			}
		}

		#region BarNumbering
		#region Voltas
		#region For Bar Addition/Removal
		
		protected void RefreshVoltas_BarAdded(int noBarsAddded, int firstBarInsertedAt)
		{
			int[] toRef;
			//take the one before if exists 
			if (firstBarInsertedAt == 0)
			{
				// An insertion at the start has no bar before it; one at the end has no bar after
				// it. Only bars that exist are refreshed.
				toRef = new[] {firstBarInsertedAt + noBarsAddded};
			}

			//also take the one after if exists 
			else if (Music[0].Music[0].Bars.Count == firstBarInsertedAt + noBarsAddded)
			{
				toRef = new[] { firstBarInsertedAt - 1 };
			}
			else
			{
				toRef = new[] { firstBarInsertedAt - 1, firstBarInsertedAt + noBarsAddded };
			}

			RefreshVoltas(toRef, false);
		}
		protected void RefreshVoltas_BarRemoved(int barDeletedAt)
		{
			int[] toRef;
			//take the one before if exists 
			if (barDeletedAt == 0)
			{
				toRef = new[] { barDeletedAt };
			}
			//also take the one after if exists 
			else if (Music[0].Music[0].Bars.Count == barDeletedAt)
			{
				toRef = new[] { barDeletedAt - 1 };
			}
			else
			{
				toRef = new[] { barDeletedAt - 1, barDeletedAt };
			}

			RefreshVoltas(toRef, false);
		}
		

		

		public void RefreshVoltas_VoltaDeleted(IEnumerable<int> itemsDeletedAt)
		{
			List<int> both = new List<int>();
			int noBars = Music[0].Music[0].Bars.Count;

			foreach (int iRef in itemsDeletedAt)
			{
				both.Add(iRef - 1);
				both.Add(iRef);
				both.Add(iRef + 1);
			}

			// The neighbours of each deleted volta are refreshed as well, clipped to the existing
			// bars.
			RefreshVoltas(both.Where(a => 0 <= a && a < noBars), true);
		}

		public void RefreshVoltas(
			IEnumerable<int> barNos
			, bool voltaDeletedOnThisBar
			)
		{
			List<int> allBarsChecked = new List<int>();
			foreach(int barRef in barNos)
			{
				if (allBarsChecked.Contains(barRef))
					continue;
				RefreshVoltas(barRef, voltaDeletedOnThisBar, ref allBarsChecked);
			}
		}

		public void RefreshVoltas(int barNo
			, bool voltaRemovedOnThisBar
			, ref List<int> allBarsChecked
			)
		{
			Bar toCheck = Music[0].Music[0].Bars[barNo];
			
			bool hasVolta = toCheck.MyMarks.Marks.Any(a => a.Marktype.MarkTypesAreRelated( MarkType.VoltaBrack));
			if (!hasVolta)
			{
				//ensure barlines get reset
				if (voltaRemovedOnThisBar && toCheck.GetRightBarline_WPFSafe().Marktype == MarkType.BarlineEnd_Volta)
				{
					ChangeBarline(barNo, LeftOrRight.Right, MarkType.BarlineDouble);
				}
				allBarsChecked.Add(barNo);
				return;
			}

			ParentDoc.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(this, UndoLevel.Bar, SafeActionType.InternalOnly);


			Voice v = Music[0].Music[0];

			
			// All volta starts connected to this bar, before and after it, are gathered in bar
			// order. allBarsChecked collects the bars visited so callers skip them.
			int[] startOfVoltas = v.IndexVoltaStarts_OnOrBefore(barNo, ref allBarsChecked).Concat(v.IndexVoltaStarts_OnOrAfter(barNo+1, ref allBarsChecked)).OrderBy(a=>a).ToArray();

			for (int volt = 0; volt < startOfVoltas.Length; volt++)
			{
				int bar = startOfVoltas[volt];


				Bar start = v.Bars[bar];




				bool isLast = volt == startOfVoltas.Length - 1;
				int endAt;
				if (isLast)
				{
					// The last volta extends to the furthest bar examined.
					endAt = allBarsChecked.Max();
				}
				else
				{
					endAt = startOfVoltas[volt + 1] - 1;
				}

				MarkType idealMT;

				// A last volta that stops before the end of the piece is drawn open-ended.
				if (isLast && Music[0].Music[0].Bars.Count - 1 > endAt)
				{
					//this is last - snip to end
					idealMT = MarkType.VoltaBrackSnip;
				}
				else
				{
					idealMT = MarkType.VoltaBrack;
				}




				bool needsChange = start.MyMarks.Marks.First(a => a.Marktype.MarkTypesAreRelated(MarkType.VoltaBrack)).Marktype != idealMT;
				if (needsChange || voltaRemovedOnThisBar)
				{
					//change all in this array - all same bar numbers in each stave do volta volta
					foreach (Bar b in GetAllBarsOfNumber(bar))
					{
						Mark m = b.MyMarks.Marks.FirstOrDefault(a => a.Marktype.MarkTypesAreRelated(MarkType.VoltaBrack));
						if (m != null)
						{
							b.VR.StartSafeAction(UndoLevel.Bar, SafeActionType.InternalOnly);
							
							var all_Mr_Deps = m.GetMutualAOIDependants_MarkType_All().Where(a => a is Mark_Ranging);

							if (needsChange)
							{
								all_Mr_Deps.ToArray().ForEach(a => (a as Mark_Ranging).Marktype = idealMT);
							}
							else
							{
								if (voltaRemovedOnThisBar)
								{
									all_Mr_Deps.ForEach(a => a.VR.CalcAOI_Request(false));
								}
							}
							b.VR.EndSafeAction();
						}
					}
				}

				Bar endBar = v.Bars[endAt];
				MarkType barlineRightOfFinal = endBar.GetRightBarline_WPFSafe().Marktype;
				if (isLast)
				{
					if (idealMT == MarkType.VoltaBrackSnip && (barlineRightOfFinal == MarkType.BarlineEnd_Volta))
					{
						ChangeBarline(endAt, LeftOrRight.Right, MarkType.BarlineDouble);
					}
				}
				else if (barlineRightOfFinal != MarkType.BarlineEnd_Volta)
				{
					ChangeBarline(endAt, LeftOrRight.Right, MarkType.BarlineEnd_Volta);
				}
			}


			RefreshBarNumbers();

			ParentDoc.SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(this);
		}

		#endregion For Bar Addition/Removal

		public void RefreshBarNumbers(bool numberBars, ushort firstBarToWriteIn, ushort firstNumberToWrite, byte every)
		{
			SafeActionHelper h = this.GetSession().SafeActionHelper_Global;
			UndoHelper.StartUndoState_HigherLevel_Section(this, SafeActionType.ChangeBarNumbering);
			h.RegisterSafeAction(this, null, SafeActionType.ChangeBarNumbering);

			NumberBars = numberBars;
			Numbering_Every = every;
			Numbering_StartCountingFrom = firstNumberToWrite;
			Numbering_StartLabellingInBar = firstBarToWriteIn;
			RefreshBarNumbers();

			h.DeRegisterSafeAction(this);
		}

		public void RefreshBarNumbers()
		{
			SafeActionHelper h = this.GetSession().SafeActionHelper_Global;
			h.RegisterSafeAction(this, UndoLevel.Bar, SafeActionType.InternalOnly);

			foreach (Musician_Silverlight m in Music)
			{
				RefreshBarNumbers_Unsafe(m);
			}
			h.DeRegisterSafeAction(this);
		}
		public void RefreshBarNumbers_Unsafe(Musician_Silverlight musician)
		{
			// Printable numbers must be recomputed before the text marks are written, because the
			// text and the repeat suffixes are derived from them.
			RefreshPrintableNumbers(musician); //do both here becuase if you have a doubleFiner and put into a volta, and want to volta it, the DF must get moved properly

			List<int> barNosUsed = new List<int>();
			for (int barNo = 0; barNo < musician.Music[0].Bars.Count; barNo++)
			{
				bool shouldHaveBarNumber = ShouldHaveBarNumber(musician.Music[0].Bars[barNo].barNoPrintable, musician);
				for (int i = 0, stop = musician.Music.Count; i < stop; i++)
				{
					var thisBar = musician.Music[i].Bars[barNo];
					var matchingTM = thisBar.MyMarks.TextMarks.FirstOrDefault(a => a.AdditionalAttribute == TMAttribute.AutoBarNumber);

					if (shouldHaveBarNumber)
					{
						//need a barno - 1 at least
						int wouldBe = thisBar.barNoPrintable;
						var text = wouldBe.ToString() + CalculateBarNumberModifier(thisBar, barNosUsed);
						if (matchingTM == null)
						{
							//no textmark here - add
							matchingTM = new TextMark(text, TextMarkType.Right, -1, 0.6f, null, this.GetSession());
							matchingTM.AdditionalAttribute = TMAttribute.AutoBarNumber;
							thisBar.VR.StartSafeAction(null, SafeActionType.InternalOnly);
							thisBar.AddTextMark(matchingTM);
							thisBar.VR.EndSafeAction();
						}
						else if (!matchingTM.Text.Equals(text)) //mean wwillnot necessarily be a registered item to register here - may have been pasted from elsewhere
						{
							thisBar.VR.StartSafeAction(null, SafeActionType.InternalOnly);
							matchingTM.Text = text;
							thisBar.VR.EndSafeAction();
						}
					}
					else
					{
						//dont want barno - 2 at least
						if (matchingTM != null)
						{
							thisBar.VR.StartSafeAction(null, SafeActionType.InternalOnly);
							thisBar.RemoveTextMark(matchingTM);
							thisBar.VR.EndSafeAction();
						}
					}

					// A printed number is recorded as used once per bar position, after the last
					// voice, so voices of one stave do not count as repeats of each other.
					if (i == stop - 1)
						barNosUsed.Add(thisBar.barNoPrintable);

					// Only the first voice's bar decides whether a number is printed; setting the
					// flag false here means the remaining voices of the same stave get their auto
					// bar number removed.
					if (i == 0) //do this so that if tacet bar with volta has actual volta, it passes the value of the volta on as well
					{

						if (thisBar.MyMarks.Marks.Any(a => a.Marktype == MarkType.DFine))
						{
							// A double-fine bar stands for several printed bars; its
							// multi-bar-rest text gives the count, and every number it covers is
							// recorded as used so a later bar repeating one of those numbers gets
							// a letter suffix.
							int remain = int.Parse(TextMarkControl.ConvertFromFancyNumbers(thisBar.MyMarks.TextMarks.First(a => a.IsMMRText).Text), CultureInfo.InvariantCulture);
							remain--;
							for (int k = thisBar.barNoPrintable + 1; k <= thisBar.barNoPrintable + remain; k++)
							{
								//we know definitely that this one will be the same as the bar we just inspected 
								barNosUsed.Add(k);
							}

						}
						shouldHaveBarNumber = false;
					}
				}
			}
		}
		#region For Volta/MultibarRest Recalc
		private void RefreshPrintableNumbers(Musician_Silverlight musician)
		{
			// Starts one below the first number because the loop increments before it assigns.
			int currBarNumber = Numbering_StartCountingFrom-1;

			Voice v = musician.Music[0];
			//blank any bars before number bar
			for (int i = 0, c = Math.Min(v.Bars.Count, Numbering_StartLabellingInBar); i < c; i++)
			{
				for (int j = 0; j < musician.Music.Count; j++)
					musician.Music[j].Bars[i].barNoPrintable = -1;
			}



			for (int i = Numbering_StartLabellingInBar; i < v.Bars.Count; i++)
			{
				Bar atI = v.Bars[i];
				Mark volta = atI.MyMarks.Marks.FirstOrDefault(a => a.Marktype.MarkTypesAreRelated(MarkType.VoltaBrackSnip));
				if (volta != null)
				{
					//match to length of its volta
					Mark_Ranging asMR = volta as Mark_Ranging;
					int noBarsFromStartOfVolta = i - asMR.Bar_Left.BarNumber;

					// Walks back through earlier volta bars to find the start of a different volta
					// bracket that is at least as long as this bar's offset into its own volta.
					// When one is found, this bar reuses that volta's numbering, so alternate
					// endings repeat the same bar numbers.
					IEnumerable<Mark_Ranging> notSameVoltaPrev = atI.ChainReaction_Get<Mark>(b => new List<Mark>() { b.MyMarks.Marks.FirstOrDefault(a=>a.Marktype.MarkTypesAreRelated( MarkType.VoltaBrackSnip)) }, b => b != atI, a => a == null, true).Where(a => a != null).Select(a => a as Mark_Ranging).Where(a => a.Bar_Left == a.ParentBar && a.Bar_Left != asMR.Bar_Left).Where(a => a.Bar_Right.BarNumber - a.Bar_Left.BarNumber >= noBarsFromStartOfVolta);

					if (notSameVoltaPrev.Any())
					{
						// An offset of 2 into this volta, with the earlier volta starting at
						// printed bar 20, gives printed number 22.
						currBarNumber = notSameVoltaPrev.First().ParentBar.barNoPrintable + noBarsFromStartOfVolta;
					}
					else
						currBarNumber++;
				}
				else
					currBarNumber++;

				for (int j = 0; j < musician.Music.Count; j++)
					musician.Music[j].Bars[i].barNoPrintable = currBarNumber;

				// A double-fine bar covers as many printed numbers as its multi-bar-rest text
				// says, so the count jumps by that amount minus one. For example, a count of 4 on
				// printed bar 10 makes the next bar 14.
				if(atI.MyMarks.Marks.Any( a => a.Marktype == MarkType.DFine))
				{
					int remain = int.Parse(TextMarkControl.ConvertFromFancyNumbers(atI.MyMarks.TextMarks.First(a => a.IsMMRText).Text), CultureInfo.InvariantCulture);
					remain--;
					currBarNumber += remain;
				}
			}
		}
		#endregion For Volta/MultibarRest Recalc
		#endregion Voltas


		private string CalculateBarNumberModifier(Bar b, List<int> barNosUsed)
		{
			string overallMod = "";
			int noBarsUsedAt = barNosUsed.Count(a => a == b.barNoPrintable);
			//or it is repeated here
			if (noBarsUsedAt > 0 || b.MyMarks.Marks.Any(a => a.Marktype.MarkTypesAreRelated(MarkType.VoltaBrackSnip)))
			{
				// Above 25 repeats a leading letter is added. For example, 27 earlier uses gives
				// the prefix 'a' and then 'a' plus 27, which is past 'z', so the suffix leaves the
				// alphabet at that count.
				if (noBarsUsedAt > 25)
				{
					char curr = 'a';
					// The character is stepped back one below 'a', so the first pass through the
					// loop lands on 'a'.
					curr -= (char) 1;
					for (; noBarsUsedAt > 25; noBarsUsedAt -= 26)
					{
						curr += (char) 1;
					}
					overallMod = curr.ToString();
				}

				char c = 'a';
				for (int i = 0; i < noBarsUsedAt; i++)
				{
					c++;
				}
				overallMod += c.ToString();
			}
			return overallMod;
		}

		private bool ShouldHaveBarNumber(int barNoPrintable, Musician_Silverlight m)
		{
			// Numbers are written at the counting start and every Numbering_Every bars after it.
			// With the start at 1 and every 4, bars 1, 5, 9 and so on are numbered. A
			// Numbering_Every of zero would make the modulo throw.
			return NumberBars && m.Settings.AllowBarNumbers && barNoPrintable > -1 &&
			       (barNoPrintable - Numbering_StartCountingFrom) % Numbering_Every == 0;
		}
		#endregion BarNumbering

		#region StaveSettings

		#region Deletion
		public void DeepDispose()
		{
			Dispose_Prep();

			// The flag is set before the staves are disposed, so RemoveMusician_Unsafe skips its
			// bar refresh while the section is being torn down.
			_isDisposed = true;

			//dispose all subitems; have to use for since foreach iterators can't handle the item ahead being disposed

			for (int j = Music.Count - 1; j >= 0; j--)
			{
				Music[j].DeepDispose();
			}
			MusicianAddedOrRemoved = null;
			ParentDoc.RemoveSection(this, false);
		}

		internal void Dispose_Prep()
		{
			int stop = Music.Count - 1;
			for (int j = stop; j >= 0; j--)
			{
				Music[j].Dispose_Prep(true);
			}
		}

		#endregion Deletion

		#region Brackets

		#region 1 - Preperatory Math
		public void CalcNoBracketsWide(out bool sqExist, out bool curlyExist, out bool pianoExist, out bool sq_curlyOrPiano_overlap)
		{
			sqExist = false;
			curlyExist = false;
			sq_curlyOrPiano_overlap = false;

			var allPianoStaves = GetPianoStaves().SelectMany(a => a).ToArray();
			pianoExist = allPianoStaves.Any();

			for (int i = 0; i < Music.Count; i++)
			{
				bool sq = StaveIsBracketed(true, i);
				bool curl = StaveIsBracketed(false, i);
				
				bool isPiano = allPianoStaves.Contains(Music[i]);
				// Piano staves draw their own brace, so they are not counted as curly-bracketed.
				if (isPiano)
					curl = false;
				
				
				sqExist |= sq;
				curlyExist |= curl;
				if (sq && (curl || isPiano))
					sq_curlyOrPiano_overlap = true;

				// Once both flags are set, further staves cannot change any output except
				// pianoExist, which is already known.
				if(sq_curlyOrPiano_overlap && curlyExist)
					break;
			}
		}

		public void CalcBracketWidth(out double offsetCurlyBy, out double sqWidth)
		{
			CalcBracketWidth_Sub(1, out offsetCurlyBy, out sqWidth);

		}

		/// <summary>
		/// The width the brackets take at this zoom, and how far the curly brace sits right of them.
		/// </summary>
		public double CalcBracketWidth(double zoom, out double offsetCurlyBy)
		{
			return CalcBracketWidth_Sub(zoom, out offsetCurlyBy, out double sqWidth);
		}
		private double CalcBracketWidth_Sub(double zoom, out double offsetCurlyBy, out double sqWidth)
		{
			bool sqExist, curlyExist, pianoExist, overlap;
			CalcNoBracketsWide(out sqExist, out curlyExist, out pianoExist, out overlap);


			Session DRF = this.GetSession();

			if (sqExist)
				DRF.P.GetImageInfo_NoModifiers("StaveBracket_Square");

			double curSize_unzoomed = curlyExist ? DRF.P.GetImageInfo_NoModifiers("StaveBracket_Curly").AOIWidth.Value : 0;


			WidthOfSquareBracket(sqExist, overlap, zoom, out sqWidth, out offsetCurlyBy);

			double toRet;
			if (overlap)
				toRet = sqWidth + curSize_unzoomed;
			else
			{
				offsetCurlyBy = 0;
				toRet = Math.Max(sqWidth, curSize_unzoomed);
			}

			return toRet * zoom;
		}

		public void WidthOfSquareBracket(bool sqBracketExists, bool overlap_sqAndCurly, double zoom, out double sqWidth, out double pushesAllRight)
		{
			ImageInfo_Control ii2 = sqBracketExists
				? IDocumentComponent_ExtensionMethods.GetSession(this).P.GetImageInfo_NoModifiers("StaveBracket_Square")
				: null;

			// The full square bracket width is reserved when it overlaps a curly bracket or when
			// any stave shows a name. Otherwise only the part the bracket shifts left is counted.
			if (sqBracketExists && (overlap_sqAndCurly || Music.Any(a => !string.IsNullOrEmpty(a.Name))))
			{
				sqWidth = ii2.AOIWidth.Value;
				pushesAllRight = sqWidth * zoom;
			}
			else if (sqBracketExists)
				pushesAllRight = sqWidth = ii2.ShiftLeft_Parent(ii2.BoundsWidth, StemDirection.Down);
			else
				pushesAllRight = sqWidth = 0;
		}

		public bool StaveIsPianoStave(Musician_Silverlight s)
		{
			return GetPianoStaves().SelectMany(a => a).Any(a => a == s);
		}

		#endregion 1 - Preperatory Math

		#region 2 - Given a stave and a type of bracket - is it/ is it't/ are bounds correct, etc.

		public List<Pair_Range_int> GetStaveBracketRanges(bool sqTrueCurlyFalse)
		{
			List<Pair_Range_int> brackets = new List<Pair_Range_int>();

			int startAt = 0;
			for (int i = 1; i < Music.Count; i++)
			{
				if (!Music[i].Settings.IsBracketedToPrevious(sqTrueCurlyFalse))
				{
					int stopAt = i - 1;
					if(stopAt - startAt > 0)
						brackets.Add(new Pair_Range_int(startAt, stopAt));
					startAt = i;
				}
				else if (i == Music.Count - 1)
				{
					int stopAt = i;

					if (stopAt - startAt > 0)
						brackets.Add(new Pair_Range_int(startAt, stopAt));
				}
			}
			return brackets;
		}

		public bool StaveIsTopOfBracket(Musician_Silverlight m, bool sqTrueCurlyFalse)
		{
			if (m.Settings.IsBracketedToPrevious(sqTrueCurlyFalse) && Music.IndexOf(m) > 0)
				return false;
			return StaveIsBracketed(m, sqTrueCurlyFalse);
		}


		public bool StaveIsBracketed(Musician_Silverlight m, bool sqTrueCurlyFalse)
		{
			int staveIndex = Music.IndexOf(m);
			return StaveIsBracketed(sqTrueCurlyFalse, staveIndex);
		}

		private bool StaveIsBracketed(bool sqTrueCurlyFalse, int staveIndex)
		{
			if (Music.Count < 2)
				return false;
			if (staveIndex < (Music.Count - 1) && Music[staveIndex + 1].Settings.IsBracketedToPrevious(sqTrueCurlyFalse))
				return true;
			if (staveIndex > 0 && Music[staveIndex].Settings.IsBracketedToPrevious(sqTrueCurlyFalse))
				return true;
			return false;
		}
		#endregion 2 - Given a stave and a type of bracket - is it/ is it't/ are bounds correct, etc.

		#region 3 - returning staves 
		internal List<Musician_Silverlight[]> GetPianoStaves()
		{
			var squareBrackets = GetStaveBracketRanges(false);
			return GetPianoStaves(squareBrackets);
		}

		internal List<Musician_Silverlight[]> GetPianoStaves(List<Pair_Range_int> staveRanges)
		{
			List<Musician_Silverlight[]> toRet = new List<Musician_Silverlight[]>(staveRanges.Count);
			foreach (var m in staveRanges)
			{
				var staves = m.GetRange().Select(a => Music[a]);
				var names = staves.Select(a => a.Name);

				// A square-bracketed range counts as a piano group only when every stave has a
				// name and all names match, ignoring case.
				if (names.All(a => !string.IsNullOrEmpty(a)) && names.Distinct(StringComparer.OrdinalIgnoreCase).Count() == 1)
					toRet.Add(staves.ToArray());
			}
			return toRet;
		}

		#endregion 3 - returning staves

		public void AddBracket(bool sqTrueCurlyFalse, IEnumerable<Musician_Silverlight> stavesWhichFormOneBracket)
		{
			// The first stave opens the bracket; each later stave is linked to the one above it.
			foreach (Musician_Silverlight m in stavesWhichFormOneBracket.Skip(1))
			{
				if (sqTrueCurlyFalse)
					m.Settings.BracketedToPrevStave_Sq = true;
				else
					m.Settings.BracketedToPrevStave_Curly = true;
			}

			OnBracketChanged();
		}

		public void RemoveBracket(bool sqTrueCurlyFalse, IEnumerable<Musician_Silverlight> staves, bool fireEvent)
		{
			List<Musician_Silverlight> allToGetRidOf = staves.ToList();


			var temp = allToGetRidOf.Count;
			// Only the original count is iterated. Appended staves are not expanded, so just the
			// stave directly below each given one loses its link to the bracket.
			for (int i = 0; i < temp; i++)
			{
				Musician_Silverlight m = allToGetRidOf[i];
				if (m.ParentSection.Music.Count > m.MusicianNumber + 1)
				{
					allToGetRidOf.Add(m.ParentSection.Music[m.MusicianNumber + 1]);
				}
			}


			foreach (Musician_Silverlight m in allToGetRidOf)
			{
				if (sqTrueCurlyFalse)
					m.Settings.BracketedToPrevStave_Sq = false;
				else
					m.Settings.BracketedToPrevStave_Curly = false;
			}

			if (fireEvent)
				OnBracketChanged();
		}

		private void OnBracketChanged()
		{
			if (StaveBracketsChanged != null)
				StaveBracketsChanged(this, new EventArgs());
		}

		#endregion Brackets

		#endregion StaveSettings

		#region IProtoSerialisable_HeirachialPostMod
		int[] IProtoSerialisable_HeirachialPostMod.ExecuteOnPassNo
		{
			get { return new int[] { 0 }; }
		}

		void IProtoSerialisable_HeirachialPostMod.PostDeserialisation_TopDown(int pass, UndoLevel level, SerialisationContext context)
		{
			if (level >= UndoLevel.GlobalSettings)
			{
				foreach (Musician_Silverlight m in Music)
				{
					// Deserialised musicians have no parent reference, so it is restored here.
					if (m.ParentSection == null)
						m.ParentSection = this;
				}
			}
		}

		IEnumerable<IProtoSerialisable_HeirachialPostMod> IProtoSerialisable_HeirachialPostMod.GetChildren()
		{
			return this.Music;
		}

		IProtoSerialisable_HeirachialPostMod IProtoSerialisable_HeirachialPostMod.GetParent()
		{
			return this.ParentDoc;
		}
		#endregion IProtoSerialisable_HeirachialPostMod

	}


}
