/*
 * Keeps the note-type objects of one bar in five beat-sorted collections by kind: noteheads,
 * rests, stems, tails and grace noteheads. The constructor creates each collection and registers
 * it with the base list through AddList. Every Add overload then funnels into Add_Sub with the
 * matching collection. The overridden Add picks the collection from the object's Type tag and
 * casts to the matching class. DeepClone fills a fresh instance from clones of each collection.
 */
using System;
using System.Collections.Generic;
using DRWPF.SydeRio;
namespace DRWPF.SydeRio
{
    /// <summary>
    /// The list of note-type objects of a bar.
    /// </summary>
    [ProtoBuf.ProtoContract]
    public class List_NoteType : List_Base<MusObj_NoteType>
    {
        /// <summary>
        /// Special list of notes which keeps itself in order of beat #
        /// </summary>
        private ObservableCollection2_BeatSorted<Notehead> _Notes;

        /// <summary>
        /// Special list of rests which keeps itself in order of beat #
        /// </summary>
        private ObservableCollection2_BeatSorted<Rest> _Rests;

        /// <summary>
        /// Special list of stems, ordered by beat.
        /// </summary>
        private ObservableCollection2_BeatSorted<Stem> _Stems;

        /// <summary>
        /// Special list of tails, ordered by beat.
        /// </summary>
        private ObservableCollection2_BeatSorted<Tail> _Tails;

        /// <summary>
        /// Special list of grace noteheads, ordered by beat.
        /// </summary>
        private ObservableCollection2_BeatSorted<Notehead_Grace> _GraceNotes;

        public ObservableCollection2_BeatSorted<Notehead> Notes
        {
            get { return _Notes; }
            private set
            {
                _Notes = value;
            }
        }

        public ObservableCollection2_BeatSorted<Rest> Rests
        {
            get { return _Rests; }
            private set
            {
                _Rests = value;
            }
        }

        public ObservableCollection2_BeatSorted<Stem> Stems
        {
            get { return _Stems; }
            private set
            {
                _Stems = value;
            }
        }

        public ObservableCollection2_BeatSorted<Tail> Tails
        {
            get { return _Tails; }
            private set
            {
                _Tails = value;
            }
        }

        public ObservableCollection2_BeatSorted<Notehead_Grace> GraceNotes
        {
            get { return _GraceNotes; }
            private set
            {
                _GraceNotes = value;
            }
        }

        /// <summary>
        /// The Ser_ properties are getter-only and return the same collection instances as the
        /// plain properties above, not copies.
        /// </summary>
        public ObservableCollection2_BeatSorted<Notehead> Ser_Notes { get { return _Notes; } }

        public ObservableCollection2_BeatSorted<Rest> Ser_Rests { get { return _Rests; } }

        public ObservableCollection2_BeatSorted<Stem> Ser_Stems { get { return _Stems; } }

        public ObservableCollection2_BeatSorted<Tail> Ser_Tails { get { return _Tails; } }

        public ObservableCollection2_BeatSorted<Notehead_Grace> Ser_GraceNotes { get { return _GraceNotes; } }

        public List_NoteType()
            : base()
        {
            // CommonConstructor runs before the five collections are assigned, so they are still
            // null while it executes.
            CommonConstructor();
            Notes = new ObservableCollection2_BeatSorted<Notehead>();
            Rests = new ObservableCollection2_BeatSorted<Rest>();
            Stems = new ObservableCollection2_BeatSorted<Stem>();
            Tails = new ObservableCollection2_BeatSorted<Tail>();
            GraceNotes = new ObservableCollection2_BeatSorted<Notehead_Grace>();

            // Each collection is handed to the base list with AddList in a fixed order: notes,
            // rests, stems, tails, grace notes.
            AddList(Notes);
            AddList(Rests);
            AddList(Stems);
            AddList(Tails);
            AddList(GraceNotes);
        }

        /// <summary>
        /// The cast in each case assumes the Type tag matches the object's runtime class; a
        /// mismatched tag makes the cast throw. Any tag outside the five handled kinds throws
        /// NotSupportedException instead of being stored.
        /// </summary>
        protected override bool Add(MusObj_NoteType addMe, bool subscribe2ParameterChanged)
        {
            switch (addMe.Type)
            {
                case MusObj_NoteType.MusObjType.Note:
                    return Add((Notehead)addMe, subscribe2ParameterChanged);
                case MusObj_NoteType.MusObjType.Rest:
                    return Add((Rest)addMe, subscribe2ParameterChanged);
                case MusObj_NoteType.MusObjType.Stem:
                    return Add((Stem)addMe, subscribe2ParameterChanged);
                case MusObj_NoteType.MusObjType.Tail:
                    return Add((Tail)addMe, subscribe2ParameterChanged);
                case MusObj_NoteType.MusObjType.GraceNote:
                    return Add((Notehead_Grace)addMe, subscribe2ParameterChanged);
                default:
                    throw new NotSupportedException(" Music object type not supported in this version");
            }
        }

        /// <summary>
        /// The public overloads always pass true for subscribe2ParameterChanged. Only the protected
        /// overloads, reached through the base's Add, let a caller skip subscribing.
        /// </summary>
        public bool Add(Notehead addMe)
        {
            return Add(addMe, true);
        }

        protected bool Add(Notehead addMe, bool subscribe2ParameterChanged)
        {
            return Add_Sub(addMe, subscribe2ParameterChanged, Notes);
        }

        public bool Add(Rest addMe)
        {
            return Add(addMe, true);
        }

        protected bool Add(Rest addMe, bool subscribe2ParameterChanged)
        {
            return Add_Sub(addMe, subscribe2ParameterChanged, Rests);
        }

        public bool Add(Stem addMe)
        {
            return Add(addMe, true);
        }

        protected bool Add(Stem addMe, bool subscribe2ParameterChanged)
        {
            return Add_Sub(addMe, subscribe2ParameterChanged, Stems);
        }

        public bool Add(Tail addMe)
        {
            return Add(addMe, true);
        }

        protected bool Add(Tail addMe, bool subscribe2ParameterChanged)
        {
            return Add_Sub(addMe, subscribe2ParameterChanged, Tails);
        }

        public bool Add(Notehead_Grace addMe)
        {
            return Add(addMe, true);
        }

        protected bool Add(Notehead_Grace addMe, bool subscribe2ParameterChanged)
        {
            return Add_Sub(addMe, subscribe2ParameterChanged, GraceNotes);
        }


        public override IDeepCloneable DeepClone()
        {
            // The new list's constructor already creates and registers empty collections, so the
            // clone only appends to them with AddRange rather than replacing them.
            List_NoteType cp = new SydeRio.List_NoteType();
            cp.Notes.AddRange(Notes.DeepClone_nonObj());
            cp.Rests.AddRange(Rests.DeepClone_nonObj());
            cp.Stems.AddRange(Stems.DeepClone_nonObj());
            cp.Tails.AddRange(Tails.DeepClone_nonObj());
            cp.GraceNotes.AddRange(GraceNotes.DeepClone_nonObj());
            return cp;
        }
    }
}
