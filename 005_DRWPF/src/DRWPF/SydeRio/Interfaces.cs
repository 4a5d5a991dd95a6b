/*
 * Contracts for the document model and for the placeholders that link music objects to their
 * visual reps. Document components form a tree with parent, children, undo level and disposal
 * state. Placeholders expose timing, stem direction, line, tuplet type, dependants and change
 * events. The extension interfaces link stems and tails both ways and give marks their mark type,
 * time signature and parents.
 */
using System;
using System.Collections.Generic;
using DRWPF.ControlLibrary;

namespace DRWPF.SydeRio {
    /// <summary>
    /// GetParent and GetChildrenDocComponents describe the document tree. GetBubbleParent, from the
    /// base interface, is a separate parent link used for passing events upward.
    /// </summary>
    public interface IDocumentComponent : IBubbleGetParent {
        UndoLevel GetUndoLevel();
        IDocumentComponent GetParent();
        IEnumerable<IDocumentComponent> GetChildrenDocComponents();
        bool IsDisposed { get; }
    }

    public interface IDocumentComponentSurrogate {
        IDocumentComponent MusicRepresentation { get; }
    }

    /// <summary>
    /// Links a model object to its visual rep, which is VR and is replaced through SetVisualRep.
    /// Changes of beat and stem direction are raised as events, so listeners can react without
    /// polling.
    /// </summary>
    public interface IMusObjPlaceHolder {
        IMusObjPlaceHolder GetParent();
        VR_MusObj VR { get; }
        short AutoArrangePriority { get; }
        float beat { get; }
        float beat_to { get; }
        float GetBeat();
        byte GnOrder { get; }
        bool IsGraceNoteSize { get; }
        bool DontDraw { get; }
        StemDirection GetStemDirection();
        void SetStemDir(StemDirection newSD);
        void SetVisualRep(VR_MusObj ivr, bool deregisterOldVR_ShouldBeTrueUnlessCloning);
        void SetLine(sbyte newLine);
        LocationY GetLocationY();
        bool IsAOIDependent { get; }
        bool IsAOIChild { get; }
        TupletType GetTupType();
        float GetOffsetX();
        /// <summary>
        /// Two enumerations of dependants on the area of influence. The second, by its name, leaves
        /// out mutual ones.
        /// </summary>
        IEnumerable<IMusObjPlaceHolder> GetAllAOIDependants_Yield();
        IEnumerable<IMusObjPlaceHolder> GetAllAOIDependants_NonMutual_Yield();
        void DeepDispose();
        bool IsDisposed { get; }
        AutoArrangeDirection AutoArrangeDir { get; }
        int UID { get; }
        event EventHandler<EventArgs_ChangedGeneric<float>> BeatChanged;
        event EventHandler<EventArgs_Generic<StemDirection>> StemDirectionChanged;
    }

    public interface IMusObjPlaceHolder_NoteType : IMusObjPlaceHolder {
        Symbol SymbolType { get; }
        event EventHandler<EventArgs_Generic<Symbol>> SymbolChanged;
    }

    /// <summary>
    /// A stem side, holding a settable Height and the tails attached to it. The generic GetAllTails
    /// returns only tails of type T.
    /// </summary>
    public interface IMusObjPlaceHolder_StemExtension {
        int Height { get; set; }
        T[] GetAllTails<T>() where T : class, IMusObjPlaceHolder_NoteType, IMusObjPlaceHolder_TailExtension;
        IMusObjPlaceHolder_TailExtension[] GetAllTails();
        event EventHandler<EventArgs_ChangedGeneric<int>> HeightChanged;
    }

    /// <summary>
    /// A tail with up to two stem parents, left and right. It holds a tail type and a
    /// connected-line state for each of 8th, 16th and 32nd. SetTTypeConn sets all three states in
    /// one call.
    /// </summary>
    public interface IMusObjPlaceHolder_TailExtension : IMusObjPlaceHolder_NoteType, IOwnsParents {
        TailType TType { get; }
        TailConnectedLineState TailConnectedLineState8th { get; }
        TailConnectedLineState TailConnectedLineState16th { get; }
        TailConnectedLineState TailConnectedLineState32nd { get; }
        event EventHandler<EventArgs_ChangedGeneric<TailType>> TailTypeChanged;
        IMusObjPlaceHolder_StemExtension GetParentLeft();
        IMusObjPlaceHolder_StemExtension GetParentRight();
        void SetTType(TailType newTtype);
        void SetTTypeConn(TailConnectedLineState tailConnectedLineState8th, TailConnectedLineState tailConnectedLineState16th, TailConnectedLineState tailConnectedLineState32nd);
        void SetParents(IMusObjPlaceHolder_StemExtension[] newParents);
    }

    public interface IMusObjPlaceholder_MarkType {
        bool AddAOIDependent_AutoAlignDepsOnly(MusObj_MarkType m, bool copyGNoteStatusToM);
        bool IsAutoAlignDep { get; }
        bool IsMutuallyDependantOn4AutoAlignment(MusObj m);
    }

    /// <summary>
    /// Base1 holds the mark type and time signature. This interface adds only the event raised when
    /// the mark type changes.
    /// </summary>
    public interface IMusObjPlaceholder_Mark_Base : IMusObjPlaceholder_Mark_Base1 {
        event EventHandler<EventArgs_Generic<MarkType>> MarkTypeChanged;
    }

    public interface IMusObjPlaceholder_Mark_Base1 : IMusObjPlaceholder_MarkType {
        MarkType Marktype { get; set; }
        TimeSignature TimeSig { get; set; }
    }

    /// <summary>
    /// A mark attached to several parents, which can return the leftmost and rightmost ones, either
    /// singly or both at once through out parameters.
    /// </summary>
    public interface IMusObjPlaceholder_Mark_ManyParents : IMusObjPlaceholder_Mark_Base, IOwnsParents {
        MusObj GetParent_LeftMost();
        MusObj GetParent_RightMost();
        void GetParents_LeftAndRightMost(out MusObj left, out MusObj right);
    }

    public interface IMusObjPlaceholder_Mark_SingleParent : IMusObjPlaceholder_Mark_Base {
        void SetParents(MusObj newParents, bool copyParentsStemDir);
    }

    /// <summary>
    /// A note-like placeholder. It can return the objects it is tied to, at a given strictness,
    /// test whether it comes before a timing in a bar, and check whether slurring to a note type is
    /// allowed.
    /// </summary>
    public interface INoteheadOrGracenote : IMusObjPlaceHolder {
        IEnumerable<MusObj> GetTiedTo(Strictness mustBeATechnicalTie);
        bool IsBefore(Bar b, float timing);
        bool IsLegalToSlurTo(MusObj_NoteType m);
    }
}
