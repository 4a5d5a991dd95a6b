/*
 * Carries a bar's note-related collections through protobuf serialisation. PrepareForReading takes
 * notes, rests, stems, tails and grace notes from a List_NoteType only for position-block and
 * grandstave writes. The other listed contexts capture nothing, and any unlisted context throws.
 * AnyNotNull reports whether any collection was set, and FinishWriting appends each non-null
 * collection into a target list.
 */
using System;
using System.Collections.Generic;
using ProtoBuf;

namespace DRWPF.SydeRio
{
    [global::ProtoBuf.ProtoContract]
    public class SerialiserHelper_NoteList
    {
        public global::ObservableCollection2_BeatSorted<Notehead> _notes = null;
        [global::ProtoBuf.ProtoMember(1, AsReference = true)]
        public global::ObservableCollection2_BeatSorted<Notehead> Notes
        {
            get { return _notes; }
            set { _notes = value; }
        }
        [global::ProtoBuf.ProtoMember(2, AsReference = true)] public global::ObservableCollection2_BeatSorted<Rest> Rests { get; set; }
        [global::ProtoBuf.ProtoMember(3, AsReference = true)] public global::ObservableCollection2_BeatSorted<Stem> Stems { get; set; }
        [global::ProtoBuf.ProtoMember(4, AsReference = true)] public global::ObservableCollection2_BeatSorted<Tail> Tails { get; set; }
        [global::ProtoBuf.ProtoMember(5, AsReference = true)] public global::ObservableCollection2_BeatSorted<Notehead_Grace> GraceNotes { get; set; }

        public SerialiserHelper_NoteList() { }

        public void PrepareForReading(List_NoteType lm, SerialisationContext context)
        {
            switch (context)
            {
                case SerialisationContext.ForPositionBlock:
                case SerialisationContext.ForGrandstaveWrite:
                    // A null source jumps to the stave-write case, which captures nothing, so
                    // every collection stays as it was.
                    if (lm == null) goto case SerialisationContext.ForStaveWrite;
                    // These assign whatever lm's Ser_ members return, without any filtering.
                    Notes = lm.Ser_Notes;
                    Rests = lm.Ser_Rests;
                    Stems = lm.Ser_Stems;
                    Tails = lm.Ser_Tails;
                    GraceNotes = lm.Ser_GraceNotes;
                    break;
                case SerialisationContext.ForMouseDownModificationForAMover_NextElement:
                // No notes are carried for these contexts.
                case SerialisationContext.ForStaveWrite:
                case SerialisationContext.AcrossBarLines:
                    break;
                default:
                    throw new NotSupportedException("Not supp in this version");

            }
        }

        public bool AnyNotNull()
        {
            // A single non-null collection makes this true, even if that collection is empty.
            return this.Notes != null || Rests != null || Stems != null || Tails != null || GraceNotes != null;
        }

        public void FinishWriting(List_NoteType copyStuffInto)
        {
            // Collections are appended in a fixed order: notes, rests, stems, tails, then grace
            // notes. No sort follows, unlike in the mark helper.
            if (this.Notes != null) copyStuffInto.AddRange(Notes);
            if (this.Rests != null) copyStuffInto.AddRange(Rests);
            if (this.Stems != null) copyStuffInto.AddRange(Stems);
            if (this.Tails != null) copyStuffInto.AddRange(Tails);
            if (this.GraceNotes != null) copyStuffInto.AddRange(GraceNotes);
        }
    }
}
