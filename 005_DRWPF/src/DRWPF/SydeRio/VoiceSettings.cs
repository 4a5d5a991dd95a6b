/*
 * Holds one voice's notation and MIDI playback settings, serialized with protobuf-net through the
 * ProtoMember fields and properties. Mark placement options live in two dictionaries keyed by mark
 * type. Lookups fall back to Mark's per-type defaults when a type has no entry. Static helpers
 * build complete default dictionaries over a fixed list of mark types. Volume is stored as a
 * signed offset, so an unset field reads as full volume.
 */
using System;
using ProtoBuf;
using System.Collections.Generic;

namespace DRWPF.SydeRio
{	
	[ProtoContract]	
	public class VoiceSettings 
	{
		/// <summary>
		/// Default for tuplets_splitByDefault; the _AsFSO constant is the ForceSplitOption that a
		/// false flag maps to in Tuplets_ForceSplitDefault.
		/// </summary>
		public const bool Tuplets_splitByDefault_DefaultValue = false;
		public const ForceSplitOption Tuplets_splitByDefault_DefaultValue_AsFSO = ForceSplitOption.MarkOnFirstAndLastOnly;
		
		[ProtoMember(2)]
		public bool tuplets_splitByDefault;
		/// <summary>
		/// Maps the stored flag to a split option: true gives ForceSplitAtIrregularTimes and false
		/// gives MarkOnFirstAndLastOnly.
		/// </summary>
		public ForceSplitOption Tuplets_ForceSplitDefault
		{
			get
			{
				if (tuplets_splitByDefault)
				{
					return ForceSplitOption.ForceSplitAtIrregularTimes;
				}
				else
				{
					return ForceSplitOption.MarkOnFirstAndLastOnly;
				}			
			}
		}

		[ProtoMember(3)]
		public StemDirection? defStemDirection;
		
		[ProtoMember(4)]
		public Dictionary<MarkType, ArrangeDirection_Mark> MarkAADs;
		[ProtoMember(5)]
		public Dictionary<MarkType, bool> Mark_KeepOffStave;

		[ProtoMember(6)]
		public bool HideStemsAndStandardTails;

		#region MIDI
		/// <summary>
		/// Serialized through the property, so protobuf reads and writes _midiInstrument via these
		/// accessors; MidiChannel works the same way.
		/// </summary>
		[ProtoMember(7)]
		public int MidiInstrument
		{
			get
			{
				return _midiInstrument;
			}
			set
			{
				_midiInstrument = value;
			}
		}
		[ProtoMember(8)]
		public byte MidiChannel
		{
			get
			{
				return _midiChannel;
			}
			set
			{
				_midiChannel = value;
			}
		}
		[ProtoMember(9)]
		public bool SendMidiInstrument;

		/// <summary>
		/// Holds Volume minus VolumeMax, so the range used is -100 to 0 and a zero from an unset
		/// field reads as Volume 100.
		/// </summary>
		[ProtoMember(10)]
		public SByte Ser_Volume;
		public bool IsPercussion
		{
			get
			{
				return _midiChannel == 9;
			}
		}
		public const byte VolumeMax = 100;
		public bool IsMuted
		{
			get
			{
				return Volume == 0;
			}
		}
		/// <summary>
		/// The setter clamps to 0..100 before storing the offset; for example 60 stores -40, and
		/// 150 is clamped first, stores 0 and reads back as 100.
		/// </summary>
		public int Volume
		{
			get
			{
				return (Ser_Volume + VolumeMax);
			}
			set
			{
				if (value > 100)
					value = 100;
				else if (value < 0)
					value = 0;

				Ser_Volume = (sbyte)(value - 100);
			}
		}

		/// <summary>
		/// Scales 0..100 to the MIDI range 0..127 and truncates: 60 gives 76.2, returned as 76, and
		/// 100 gives 127.
		/// </summary>
		public int Volume_MidiRange
		{
			get
			{
				return (int)((float)this.Volume / 100.0f * 127.0f);
			}
		}

		[ProtoMember(11)]
		public SByte Ser_MIDITranspose;

		public sbyte MIDITranspose
		{
			get
			{
				return Ser_MIDITranspose;
			}
			set
			{
				Ser_MIDITranspose = value;
			}
		}

		private int _midiInstrument;
		private byte _midiChannel;
#endregion


		/// <summary>
		/// Uses the voice's own entry for m if there is one, otherwise Mark's non-drum default,
		/// then resolves it against the stem direction; MarkAADs must be non-null.
		/// </summary>
		public AutoArrangeDirection GetMarkAAD(MarkType m, StemDirection sd)
		{
			ArrangeDirection_Mark aad;			
			if (MarkAADs.ContainsKey(m))
			{
				aad = MarkAADs[m];
			}
			else
			{
				aad = Mark.MarkType2AutoArrangeDir_Default(m, false);
			}

			return aad.ToAutoArrangeDirection(sd);
		
		}

		public void GetMarkMinAndMaxLines(MarkType m, AutoArrangeDirection aad, out sbyte minLine, out sbyte maxLine)
		{
			bool keepOffStave = GetKeepOffStave(m);
			Mark.MarkType2MinAndMaxLines(m, keepOffStave, aad, out minLine, out maxLine);
		}

		/// <summary>
		/// Same fallback pattern as GetMarkAAD, but uses the per-type keep-off-stave default;
		/// Mark_KeepOffStave must be non-null.
		/// </summary>
		internal bool GetKeepOffStave(MarkType m)
		{
			bool keepOffStave;
			if( Mark_KeepOffStave.ContainsKey(m))
			{			
				keepOffStave = Mark_KeepOffStave[m];
			}
			else
			{
				keepOffStave = Mark.MarkType2KeepOffStave_Default(m);
			}

			return keepOffStave;

		}

		/// <summary>
		/// Replaces both dictionaries with new ones rather than merging; a mark type repeated
		/// within either array makes Add throw.
		/// </summary>
		public void SetArrangeStuffFromArrays(KeyValuePair<MarkType, bool>[] keepOffStave, KeyValuePair<MarkType, ArrangeDirection_Mark>[] arrangeDir)
		{
			Mark_KeepOffStave = new Dictionary<MarkType, bool>(keepOffStave.Length);
			foreach( KeyValuePair<MarkType, bool> pair in keepOffStave)
			{
				Mark_KeepOffStave.Add(pair.Key, pair.Value);
			}					

			MarkAADs = new Dictionary<MarkType, ArrangeDirection_Mark>(arrangeDir.Length);
			foreach( KeyValuePair<MarkType, ArrangeDirection_Mark> pair in arrangeDir)
			{
				MarkAADs.Add(pair.Key, pair.Value);
			}
		}

		

		/// <summary>
		/// Always resets the instrument to 0, whichever branch runs; wantedChannel is used only
		/// when p is false.
		/// </summary>
		public void SetIsPercussion(bool p, byte wantedChannel)
		{
			_midiInstrument = 0;
			
			if (p)
			{
				// percussion is channel 9 only 
				_midiChannel = 9;
				MIDITranspose = 0;
				SendMidiInstrument = false;
			}
			else
			{
				// sending instrument ensures setting back to 0
				SendMidiInstrument = true;
				_midiChannel = wantedChannel;
			}
		}

		/// <summary>
		/// With compareMIDI false only the notation fields count. Dictionaries match by key and
		/// value in any order. Volume is compared rather than Ser_Volume, which gives the same
		/// result.
		/// </summary>
		public bool Equals(VoiceSettings vs, bool compareMIDI)
		{
			bool areMidiEqual;
			if (compareMIDI)
			{
				areMidiEqual = ((SendMidiInstrument == vs.SendMidiInstrument) &&
					 (MidiChannel == vs.MidiChannel) &&
					 (MidiInstrument == vs.MidiInstrument) &&
					 (Volume == vs.Volume) &&
					 (MIDITranspose == vs.MIDITranspose));
			}
			else
			{
				areMidiEqual = true;
			}

			if (areMidiEqual &&
				(tuplets_splitByDefault == vs.tuplets_splitByDefault) &&
				(GenMethods.NullableEquals<StemDirection>(this.defStemDirection, vs.defStemDirection)) &&
				(GenMethods.ContentsMatch_OrderIrrelevant(this.MarkAADs, vs.MarkAADs, 
													delegate(KeyValuePair<MarkType, ArrangeDirection_Mark> a, KeyValuePair<MarkType, ArrangeDirection_Mark> b)
													{
														return (a.Key == b.Key) && (a.Value == b.Value);
													})) &&
				(GenMethods.ContentsMatch_OrderIrrelevant(this.Mark_KeepOffStave, vs.Mark_KeepOffStave,
													delegate(KeyValuePair<MarkType, bool> a, KeyValuePair<MarkType, bool> b)
													{
														return (a.Key == b.Key) && (a.Value == b.Value);
													})) &&
				(HideStemsAndStandardTails == vs.HideStemsAndStandardTails)
				)
			{
				return true;
			}
			return false;
		}
		/// <summary>
		/// Gives every changeable mark type an explicit entry, so lookups on those types don't need
		/// the fallback; drumRules is passed on to Mark's default.
		/// </summary>
		public static Dictionary<MarkType, ArrangeDirection_Mark> GetMarkAAD_Default(bool drumRules)
		{
			MarkType[] a = GetMarkTypesWithChangeable_Arrange();
			Dictionary<MarkType, ArrangeDirection_Mark> dict = new Dictionary<MarkType, ArrangeDirection_Mark>(a.Length);
			foreach(MarkType m in a)
			{
				dict.Add(m, Mark.MarkType2AutoArrangeDir_Default(m, drumRules));
			}
			return dict;
		}

		public static Dictionary<MarkType, bool> GetMarkKeepOffStave_Default()
		{
			
			MarkType[] a = GetMarkTypesWithChangeable_KeepOffStave();
			Dictionary<MarkType, bool> dict = new Dictionary<MarkType, bool>(a.Length);
			foreach(MarkType m in a)
			{
				dict.Add(m, Mark.MarkType2KeepOffStave_Default(m));
			}
			return dict;
		}

		/// <summary>
		/// Both lists hold the same 17 types. Each call returns a new array, so a caller changing
		/// it doesn't affect later calls.
		/// </summary>
		public static MarkType[] GetMarkTypesWithChangeable_Arrange()
		{
			// note - combine with items in GetMarkTypesWithChangeable_KeepOffStave

			MarkType[] toRet = new MarkType[]
			{
				MarkType.Accent, MarkType.Accent_Stacc, MarkType.ArpUp, MarkType.ArpDown, MarkType.AbbrevTremShake,
				MarkType.Stacc, MarkType.Tenuto, MarkType.Marcato, MarkType.Tie,
				MarkType.Dropped, MarkType.Raised, MarkType.TermTrill, MarkType.Trill, MarkType.MordentMain,
				MarkType.MordentAlt, MarkType.Turn, MarkType.Fermata
				
			};
	
			return toRet;
		}
		public static MarkType[] GetMarkTypesWithChangeable_KeepOffStave()
		{
			// note - combine with items in GetMarkTypesWithChangeable_Arrange

			MarkType[] toRet = new MarkType[]
			{
				MarkType.Accent, MarkType.Accent_Stacc, MarkType.ArpUp, MarkType.ArpDown, MarkType.AbbrevTremShake,
				MarkType.Stacc, MarkType.Tenuto, MarkType.Marcato, MarkType.Tie,
				MarkType.Dropped, MarkType.Raised, MarkType.TermTrill, MarkType.Trill, MarkType.MordentMain,
				MarkType.MordentAlt, MarkType.Turn, MarkType.Fermata
				
			};
	
			return toRet;
		}

		
	}
}
