/*
 * Splits a bar's mark list into protobuf-serialisable groups and later rebuilds a list from them.
 * PrepareForReading filters the source by LegalToSerialise and by a per-context rule from
 * GetContextCriteria and AlwaysCopy. Marks that belong to other bars are recorded only as (bar
 * number, UID) pairs. The remaining items are split into key signatures, ranging marks, plain
 * marks and text marks. FinishWriting appends those groups to a target list and sorts its marks by
 * beat before adding text marks.
 */
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DRWPF.SydeRio
{
    [global::ProtoBuf.ProtoContract]
    public class SerialiserHelper_MarkList
    {
        /// <summary>
        /// Backing field for Mark, initialised to null; on the null-source path PrepareForReading
        /// leaves it unchanged.
        /// </summary>
        public global::ObservableCollection2_BeatSorted<Mark> _mark = null;
        /// <summary>
        /// Tag numbers identify fields in the serialised data, so changing one breaks reading data
        /// written earlier; AsReference keeps a shared object as one instance after deserialising.
        /// </summary>
        [global::ProtoBuf.ProtoMember(5, AsReference = true)] public TextMark[] TextMark;

        [global::ProtoBuf.ProtoMember(1, AsReference = true)]
        public global::ObservableCollection2_BeatSorted<Mark> Mark
        {
            get { return _mark; }
            set { _mark = value; }
        }
        [global::ProtoBuf.ProtoMember(2, AsReference = true)] public KeySignature[] KSs { get; set; }
        [global::ProtoBuf.ProtoMember(4, AsReference = true)] public Mark_Ranging[] Ranging { get; set; }
        /// <summary>
        /// Each pair is (ParentBar.BarNumber, UID) for a mark that passed the filter but lives in
        /// another bar, so it is referenced rather than copied.
        /// </summary>
        [global::ProtoBuf.ProtoMember(6)] public Tuple<int, int>[] DepsInOtherBars { get; set; }

        public SerialiserHelper_MarkList() { }

        public void PrepareForReading(List_MarkType lm, int barNo, SerialisationContext context)
        {
            // With no source list, every array becomes empty rather than null, while Mark is left
            // as it was.
            if (lm == null)
            {
                this.DepsInOtherBars = new Tuple<int, int>[0];
                this.TextMark = new TextMark[0];
                this.KSs = new KeySignature[0];
                this.Ranging = new Mark_Ranging[0];
                return;
            }

            Func<MusObj_MarkType, bool> CopyOnlyRelevant = GetContextCriteria(context);

            // A captured item must pass both the LegalToSerialise flag and the context filter.
            Func<MusObj_MarkType, bool> LegalCriteria = (MusObj_MarkType a) => a.LegalToSerialise && CopyOnlyRelevant(a);


            //"Deps in other Bars", the MarkTypes
            var DepsToOtherBars = lm.Where(a => a.ParentBar.BarNumber != barNo && LegalCriteria(a)).ToArray();
            //The deps in other bars, the bar and uid
            this.DepsInOtherBars = DepsToOtherBars.Select(a => new Tuple<int, int>(a.ParentBar.BarNumber, a.UID)).ToArray();

            //Now, deal with copy everything left
            var toCopy = lm.Ser_Marks.Except(DepsToOtherBars.OfType<Mark>()).Where(a => LegalCriteria(a)).ToArray();

            // Key signatures and ranging marks get their own typed arrays and are removed from
            // what goes into Mark, so no item lands in two groups.
            this.KSs = toCopy.OfType<KeySignature>().ToArray();
            this.Ranging = toCopy.OfType<Mark_Ranging>().ToArray();
            this.Mark = new ObservableCollection2_BeatSorted<Mark>();
            Mark.AddRange(toCopy.Except(KSs).Except(Ranging));
            // Text marks come from a separate source list but get the same filter and the same
            // exclusion of other-bar items.
            this.TextMark = lm.Ser_TextMarks.Where(a => LegalCriteria(a)).Except(DepsToOtherBars).Cast<TextMark>().ToArray();
        }

        private Func<MusObj_MarkType, bool> GetContextCriteria(SerialisationContext context)
        {
            switch (context)
            {
                // Contexts without their own case keep everything.
                default:
                    return (MusObj_MarkType a) => true;
                // Stave writes keep marks meant for every stave, or for every stave of this muso,
                // plus AlwaysCopy marks; every non-Mark item passes.
                case SerialisationContext.ForStaveWrite:
                    return (m) =>
                    {
                        if (m is Mark)
                        {
                            var mark = m as Mark;
                            return mark.Marktype.ShouldAppearInEveryStave() || mark.Marktype.ShouldAppearInEveryStave_OfThisMusoOnly() || AlwaysCopy(mark);
                        }
                        else return true;
                    };
                // Non-Mark items are treated as text marks and kept only when they are side text
                // marks.
                case SerialisationContext.ForMouseDownModificationForAMover_NextElement:
                    return (m) =>
                    {
                        if (m is Mark)
                        {
                            var mark = m as Mark;
                            return mark.Marktype.ShouldAppearInEveryStave() || AlwaysCopy(mark);
                        }
                        else return (m as TextMark).TMType == TextMarkType.SideTextMark;
                    };
                // Both conditions must hold: the mark needs a beat of at most 1 or a barline type,
                // and it must also satisfy AlwaysCopy; all non-Mark items are dropped.
                case SerialisationContext.AcrossBarLines:
                    return (m) =>
                    {
                        if (m is Mark)
                        {
                            var mark = m as Mark;
                            return (mark.beat.BeatSmallerThanOrEqual(1) || mark.Marktype.IsBarline()) && AlwaysCopy(mark);
                        }
                        else return false;
                    };
            }
        }

        /// <summary>
        /// Covers stops, barlines, a clef at beat 0.1 in bar 0, and a key signature whose bar's
        /// KeySigManager reports a change at its beat.
        /// </summary>
        private static bool AlwaysCopy(Mark a)
        {
            return a.Marktype == MarkType.Stop || a.Marktype.IsBarline() || (a.Marktype.IsClef() && a.beat.BeatEquals(0.1f) && a.ParentBar.BarNumber == 0) ||
                                (a is KeySignature && a.ParentBar.KeySigManager.KeySigChangeAt(a.beat));
        }

        public bool AnyNotNull()
        {
            // TextMark, KSs and Ranging are dereferenced directly and so are expected to be
            // non-null, as both branches of PrepareForReading make them.
            return this.Mark != null || TextMark.Any() || (DepsInOtherBars != null && DepsInOtherBars.Any()) || KSs.Any() || Ranging.Any();
        }

        public void FinishWriting(List_MarkType copyStuffInto)
        {
            // Ensures DepsInOtherBars is non-null after reading, even if deserialising left it
            // unset.
            if (DepsInOtherBars == null) DepsInOtherBars = new Tuple<int, int>[0];
            if (KSs != null) copyStuffInto.AddRange(KSs);
            if (Ranging != null) copyStuffInto.AddRange(Ranging);
            if (this.Mark != null) copyStuffInto.AddRange(this.Mark);
            var comp = new CompareByBeatEtc();
            // The sort runs after all mark groups are added and before text marks, so key
            // signatures, ranging and plain marks end up interleaved in CompareByBeatEtc order.
            copyStuffInto.Marks.Sort((a) => (a), comp);
            if (this.TextMark != null) copyStuffInto.AddRange(this.TextMark);
        }
    }
}
