/*
 * Contracts for passing custom events up a chain of parents, for controls that follow x positions,
 * for recyclable controls, and for objects told when safe actions start and finish.
 */
using System.Collections.Generic;
using DRWPF.SydeRio;

namespace DRWPF.ControlLibrary {
    /// <summary>
    /// A parent lookup that returns the same interface, so callers can keep calling it to walk up
    /// the chain.
    /// </summary>
    public interface IBubbleGetParent {
        IBubbleGetParent GetBubbleParent();
    }

    /// <summary>
    /// Adds a handler for one kind of custom event args to the parent lookup, so an event handled
    /// at one level can be passed on to the object that GetBubbleParent returns.
    /// </summary>
    public interface ICustomRoutedEventBubbler<T> : IBubbleGetParent where T : RoutedEventArgsCustom {
        void HandleBubbledEvent(object sender, T args);
    }

    public interface IRangingControl {
        bool IsInModeThatRanges { get; }
        void CalcAOI_Request(bool requireRenderPass);
        List<XPosCalculator2> PosXSubscribedTo { get; }
        BarVisualRep ParentContainer { get; }
        XPosCalculator2[] GetPosXToSubscribeTo();
        IMusObjPlaceHolder MusicRepresentation { get; }
    }

    /// <summary>
    /// Attach_Override receives the content to show, and Detach_Override releases it so the object
    /// can be reused for other content.
    /// </summary>
    public interface IRecyclable<TContents> {
        void Attach_Override(TContents content);
        void Detach_Override();
    }

    /// <summary>
    /// A notifiee that also reports whether its notification stays registered after the document is
    /// cleared.
    /// </summary>
    public interface ISafeActionNotifee_Static : ISafeActionNotifiee {
        bool NotifyPersistsAfterDocumentCleared { get; }
    }

    public interface ISafeActionNotifiee : ISafeActionObject {
        void NotifySafeActionStarted(object objThatInducedSafeAction);
        void NotifySafeActionsAllCompleted(SafeActionHelper me);
    }
}
