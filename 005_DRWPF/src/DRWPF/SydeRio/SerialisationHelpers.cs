/*
 * Protobuf surrogate types that hold a bar's musical objects in one contract field per concrete
 * type, so each object is written with its exact type and, where AsReference is set, as a shared
 * reference. The parent and visual-representation helpers pick the field from the object's runtime
 * type in Setup and hand back whichever field is set in ReadOut. The mark and note list helpers
 * are filled from a bar's lists by PrepareForReading before serialising, filtered by
 * SerialisationContext. After deserialising, FinishWriting appends their contents to a target
 * list. AnyNotNull tells whether a list helper holds anything.
 */
using DRWPF.ControlLibrary;
using ProtoBuf;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace DRWPF.SydeRio
{
    [ProtoContract]
    public class SerialisationHelper_MarkParents
    {
        [ProtoMember(1, AsReference = true)]
        public Notehead[] nhs;

        [ProtoMember(2, AsReference = true)]
        public Rest[] rests;

        [ProtoMember(3, AsReference = true)]
        public Stem[] stems;

        [ProtoMember(4, AsReference = true)]
        public Tail[] tails;

        [ProtoMember(5, AsReference = true)]
        public Notehead_Grace[] gnotes;

        [ProtoMember(6, AsReference = true)]
        public Mark[] marks;

        [ProtoMember(7, AsReference = true)]
        public KeySignature[] kss;

        [ProtoMember(9, AsReference = true)]
        public Mark_Ranging[] rangings;

        [ProtoMember(10, AsReference = true)]
        public TextMark[] texts;

        /// <summary>
        /// The whole array goes into the field for the type of pars[0], and elements of any other
        /// type become null through the as casts. KeySignature and Mark_Ranging are tested before
        /// Mark because they derive from it (the mark list helper uses them as Marks). If they were
        /// checked after Mark, they would land in marks. An empty array leaves every field null.
        /// </summary>
        public void Setup(MusObj[] pars)
        {
            if (!pars.Any())
            {
                return;
            }
            if (pars[0] is Notehead)
            {
                nhs = pars.Select((MusObj a) => a as Notehead).ToArray();
            }
            else if (pars[0] is Rest)
            {
                rests = pars.Select((MusObj a) => a as Rest).ToArray();
            }
            else if (pars[0] is Stem)
            {
                stems = pars.Select((MusObj a) => a as Stem).ToArray();
            }
            else if (pars[0] is Tail)
            {
                tails = pars.Select((MusObj a) => a as Tail).ToArray();
            }
            else if (pars[0] is Notehead_Grace)
            {
                gnotes = pars.Select((MusObj a) => a as Notehead_Grace).ToArray();
            }
            else if (pars[0] is KeySignature)
            {
                kss = pars.Select((MusObj a) => a as KeySignature).ToArray();
            }
            else if (pars[0] is Mark_Ranging)
            {
                rangings = pars.Select((MusObj a) => a as Mark_Ranging).ToArray();
            }
            else if (pars[0] is Mark)
            {
                marks = pars.Select((MusObj a) => a as Mark).ToArray();
            }
            else if (pars[0] is TextMark)
            {
                texts = pars.Select((MusObj a) => a as TextMark).ToArray();
            }
        }

        /// <summary>
        /// Returns the first set field in the order shown, or an empty array when none is set.
        /// Noteheads are copied into a new MusObj array. Any other kind comes back as the stored
        /// array itself through array covariance, so storing a different MusObj type into it throws
        /// ArrayTypeMismatchException.
        /// </summary>
        public MusObj[] ReadOut()
        {
            if (nhs != null)
            {
                return nhs.Select((Notehead a) => (MusObj)a).ToArray();
            }
            if (rests != null)
            {
                return rests;
            }
            if (stems != null)
            {
                return stems;
            }
            if (tails != null)
            {
                return tails;
            }
            if (gnotes != null)
            {
                return gnotes;
            }
            if (kss != null)
            {
                return kss;
            }
            if (rangings != null)
            {
                return rangings;
            }
            if (marks != null)
            {
                return marks;
            }
            if (texts != null)
            {
                return texts;
            }
            return new MusObj[0];
        }
    }
    
    [ProtoContract]
    public class SerialisationHelper_MusObjVR
    {
        [ProtoMember(1)]
        public VR_Mark_Ranging a;

        [ProtoMember(2)]
        public VR_Mark_Ranging_Tie b;

        [ProtoMember(3)]
        public VR_Mark_SelfDrawing c;

        [ProtoMember(4)]
        public VR_Mark_Simple d;

        [ProtoMember(5)]
        public VR_Notehead e;

        [ProtoMember(6)]
        public VR_Stem f;

        [ProtoMember(7)]
        public VR_Tail g;

        [ProtoMember(8)]
        public VR_TextMark h;

        /// <summary>
        /// Stores v in the field of the first type it matches, tested in the order shown. A null v,
        /// or a type matching none, leaves every field null, and ReadOut then returns null.
        /// </summary>
        public void Setup(VR_MusObj v)
        {
            if (v == null)
            {
                return;
            }
            if (v is VR_Mark_Ranging)
            {
                a = v as VR_Mark_Ranging;
                return;
            }
            if (v is VR_Mark_Ranging_Tie)
            {
                b = v as VR_Mark_Ranging_Tie;
                return;
            }
            if (v is VR_Mark_SelfDrawing)
            {
                c = v as VR_Mark_SelfDrawing;
                return;
            }
            if (v is VR_Mark_Simple)
            {
                d = v as VR_Mark_Simple;
                return;
            }
            if (v is VR_Notehead)
            {
                e = v as VR_Notehead;
                return;
            }
            if (v is VR_Stem)
            {
                f = v as VR_Stem;
                return;
            }
            if (v is VR_Tail)
            {
                g = v as VR_Tail;
                return;
            }
            if (v is VR_TextMark)
            {
                h = v as VR_TextMark;
            }
        }

        /// <summary>
        /// Returns the first non-null field in the order shown; a single Setup call sets at most
        /// one.
        /// </summary>
        public VR_MusObj ReadOut()
        {
            if (a != null)
            {
                return a;
            }
            if (b != null)
            {
                return b;
            }
            if (c != null)
            {
                return c;
            }
            if (d != null)
            {
                return d;
            }
            if (e != null)
            {
                return e;
            }
            if (f != null)
            {
                return f;
            }
            if (g != null)
            {
                return g;
            }
            if (h != null)
            {
                return h;
            }
            return null;
        }
    }

    [ProtoContract]
    public class SerialiserHelper_MarkList
    {
        /// <summary>
        /// Backing field of Mark; PrepareForReading leaves it null when given a null list.
        /// </summary>
        public ObservableCollection2_BeatSorted<Mark> _mark;
        [ProtoMember(5, DataFormat = DataFormat.Default, AsReference = true)]
        public TextMark[] TextMark;

        [ProtoMember(1, DataFormat = DataFormat.Default, AsReference = true)]
        public ObservableCollection2_BeatSorted<Mark> Mark
        {
            get
            {
                return _mark;
            }
            set
            {
                _mark = value;
            }
        }

        [ProtoMember(2, DataFormat = DataFormat.Default, AsReference = true)]
        public KeySignature[] KSs { get; set; }

        [ProtoMember(4, DataFormat = DataFormat.Default, AsReference = true)]
        public Mark_Ranging[] Ranging { get; set; }
        
        /// <summary>
        /// Marks owned by other bars are kept only as (bar number, UID) pairs, never as objects.
        /// </summary>
        [ProtoMember(6)]
        public System.Tuple<int, int>[] DepsInOtherBars { get; set; }

        /// <summary>
        /// Keeps only marks that pass LegalToSerialise and the context filter. Legal marks whose
        /// ParentBar is another bar go only into DepsInOtherBars and are kept out of every array.
        /// The rest are split into key signatures, ranging marks and a beat-sorted collection of
        /// the remainder, and text marks are filtered the same way. A null list gives empty arrays
        /// and leaves Mark null.
        /// </summary>
        public void PrepareForReading(List_MarkType lm, int barNo, SerialisationContext context)
        {
            var ContextCriteria = GetContextCriteria(context);
            System.Func<MusObj_MarkType, bool> LegalCriteria = (a => a.LegalToSerialise && ContextCriteria(a));
            if (lm == null)
            {
                DepsInOtherBars = new System.Tuple<int, int>[0];
                TextMark = new TextMark[0];
                KSs = new KeySignature[0];
                Ranging = new Mark_Ranging[0];
            }
            else
            {
                MusObj_MarkType[] array = lm.Where((MusObj_MarkType a) => a.ParentBar.BarNumber != barNo && LegalCriteria(a)).ToArray();
                DepsInOtherBars = array.Select((MusObj_MarkType a) => new System.Tuple<int, int>(a.ParentBar.BarNumber, a.UID)).ToArray();
                // Except also drops duplicates, so a mark listed twice is serialised once.
                IEnumerable<Mark> source = lm.Ser_Marks.Except(array.OfType<Mark>()).Where((Mark a) => LegalCriteria(a)).ToArray();
                KSs = source.OfType<KeySignature>().ToArray();
                Ranging = source.OfType<Mark_Ranging>().ToArray();
                Mark = new ObservableCollection2_BeatSorted<Mark>();
                // Removing KSs and Ranging puts each mark in exactly one of the three groups.
                IEnumerable<Mark> values = source.Except(KSs).Except(Ranging);
                Mark.AddRange(values);
                // Text marks owned by other bars are removed as well, since they already appear in
                // DepsInOtherBars.
                TextMark = lm.Ser_TextMarks.Where((TextMark a) => LegalCriteria(a)).Except(array).Cast<TextMark>().ToArray();
            }
        }

        private System.Func<MusObj_MarkType, bool> GetContextCriteria(SerialisationContext context)
        {
            System.Func<MusObj_MarkType, bool> result;
            switch (context)
            {
                // ALL, CLIPBOARD and any other unlisted context accept everything.
                default:
                    result = delegate
                    {
                        return true;
                    };
                    break;
                case SerialisationContext.UNDOSNAPSHOT:
                    // In undo snapshots every non-Mark passes; Marks pass only if they appear on
                    // every stave, on every stave of this muso, or AlwaysCopy accepts them.
                    // A text whose parent is a Mark (a metronome marking's tempo) passes only with it.
                    result = (MusObj_MarkType m) => !((m as Mark ?? m.Parent) is Mark m2) || (m2.Marktype.ShouldAppearInEveryStave() || m2.Marktype.ShouldAppearInEveryStave_OfThisMusoOnly() || AlwaysCopy(m2));
                    break;
                case SerialisationContext.FOREXPORT:
                    // For export, anything that is not a Mark is cast to TextMark, and only plain
                    // TEXT marks and volta numbers (kept with their brackets) are kept.
                    result = (MusObj_MarkType m) => (m is Mark m2) ? (m2.Marktype.ShouldAppearInEveryStave() || AlwaysCopy(m2)) : ((m as TextMark).TMType == TextMarkType.TEXT || (m as TextMark).TMType == TextMarkType.Volta);
                    break;
                case SerialisationContext.DURATECALC:
                    // Only Marks pass, and only when AlwaysCopy accepts them and they either sit
                    // at beat 1 or earlier or are barlines; text marks never pass.
                    result = (MusObj_MarkType m) => m is Mark m2 && ((m2.beat.BeatSmallerThanOrEqual(1f) || m2.Marktype.IsBarline()) && AlwaysCopy(m2));
                    break;
            }
            return result;
        }

        /// <summary>
        /// True for normal and other barlines, and for a clef at beat 0.1 in bar 0. A key signature
        /// is true only where its bar's key-signature manager reports a change at its beat, and any
        /// other mark is false. For example, a clef at beat 0.1 in bar 3 gives false.
        /// </summary>
        private static bool AlwaysCopy(Mark a)
        {
            if (a.Marktype != MarkType.BARLINE_NORMAL && !a.Marktype.IsBarline() && (!a.Marktype.IsClef() || !a.beat.BeatEquals(0.1f) || a.ParentBar.BarNumber != 0))
            {
                if (a is KeySignature)
                {
                    return a.ParentBar.KeySigManager.KeySigChangeAt(a.beat);
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// True when Mark is non-null, even if empty, or when any text mark, other-bar dependency,
        /// key signature or ranging mark exists. If Mark is null, TextMark, KSs and Ranging must be
        /// non-null, as PrepareForReading leaves them.
        /// </summary>
        public bool AnyNotNull()
        {
            if (Mark == null && !TextMark.Any())
            {
                if (DepsInOtherBars != null && DepsInOtherBars.Any())
                {
                    return true;
                }
                if (!KSs.Any())
                {
                    return Ranging.Any();
                }
            }
            return true;
        }

        /// <summary>
        /// Appends the deserialised marks to copyStuffInto; entries in DepsInOtherBars are not
        /// resolved here.
        /// </summary>
        public void FinishWriting(List_MarkType copyStuffInto)
        {
            if (DepsInOtherBars == null)
            {
                // A missing dependency array defaults to empty.
                DepsInOtherBars = new System.Tuple<int, int>[0];
            }
            if (KSs != null)
            {
                copyStuffInto.AddRange(KSs);
            }
            if (Ranging != null)
            {
                copyStuffInto.AddRange(Ranging);
            }
            if (Mark != null)
            {
                copyStuffInto.AddRange(Mark);
            }
            // Marks arrive grouped by kind, so the target's Marks are re-sorted with
            // CompareByBeatEtc once all three groups are in.
            CompareByBeatEtc comp = new CompareByBeatEtc();
            copyStuffInto.Marks.Sort<MusObj>((Mark a) => a, comp);
            // Text marks are added only after the sort has run.
            if (TextMark != null)
            {
                copyStuffInto.AddRange(TextMark);
            }
        }
    }

    [ProtoContract]
    public class SerialiserHelper_NoteList
    {
        public ObservableCollection2_BeatSorted<Notehead> _notes;
        [ProtoMember(1, DataFormat = DataFormat.Default, AsReference = true)]
        public ObservableCollection2_BeatSorted<Notehead> Notes
        {
            get
            {
                return _notes;
            }
            set
            {
                _notes = value;
            }
        }

        [ProtoMember(2, DataFormat = DataFormat.Default, AsReference = true)]
        public ObservableCollection2_BeatSorted<Rest> Rests { get; set; }

        [ProtoMember(3, DataFormat = DataFormat.Default, AsReference = true)]
        public ObservableCollection2_BeatSorted<Stem> Stems { get; set; }

        [ProtoMember(4, DataFormat = DataFormat.Default, AsReference = true)]
        public ObservableCollection2_BeatSorted<Tail> Tails { get; set; }

        [ProtoMember(5, DataFormat = DataFormat.Default, AsReference = true)]
        public ObservableCollection2_BeatSorted<Notehead_Grace> GraceNotes { get; set; }

/// <summary>
/// Only ALL and CLIPBOARD carry notes, taken from the list's Ser_ collections. UNDOSNAPSHOT,
/// FOREXPORT and DURATECALC leave every field null, so AnyNotNull is false; any other context
/// throws NotSupportedException. A null list also leaves everything null.
/// </summary>
public  void PrepareForReading(List_NoteType lm, SerialisationContext context)
        {
            switch (context)
            {
                default:
                    throw new System.NotSupportedException("Not supp in this version");
                case SerialisationContext.ALL:
                case SerialisationContext.CLIPBOARD:
                    if (lm != null)
                    {
                        Notes = lm.Ser_Notes;
                        Rests = lm.Ser_Rests;
                        Stems = lm.Ser_Stems;
                        Tails = lm.Ser_Tails;
                        GraceNotes = lm.Ser_GraceNotes;
                    }
                    break;
                case SerialisationContext.UNDOSNAPSHOT:
                case SerialisationContext.FOREXPORT:
                case SerialisationContext.DURATECALC:
                    break;
            }
        }

        /// <summary>
        /// False only when all five collections are null; an empty but non-null collection still
        /// counts.
        /// </summary>
        public bool AnyNotNull()
        {
            if (Notes == null && Rests == null && Stems == null && Tails == null)
            {
                return GraceNotes != null;
            }
            return true;
        }

        /// <summary>
        /// Appends notes, rests, stems, tails and grace notes in that order, skipping null
        /// collections, with no sorting.
        /// </summary>
        public void FinishWriting(List_NoteType copyStuffInto)
        {
            if (Notes != null)
            {
                copyStuffInto.AddRange(Notes);
            }
            if (Rests != null)
            {
                copyStuffInto.AddRange(Rests);
            }
            if (Stems != null)
            {
                copyStuffInto.AddRange(Stems);
            }
            if (Tails != null)
            {
                copyStuffInto.AddRange(Tails);
            }
            if (GraceNotes != null)
            {
                copyStuffInto.AddRange(GraceNotes);
            }
        }
    }
}
