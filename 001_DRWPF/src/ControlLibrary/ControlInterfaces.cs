/*
 * Interfaces that controls implement: a parent chain for custom bubbled events, defocusing,
 * ranging against position calculators, recycling with attached content, and notice when safe
 * actions start and when all complete.
 */
using System.Collections.Generic;
using DRWPF.SydeRio;

namespace DRWPF.ControlLibrary;

public interface IBubbleGetParent
{
	IBubbleGetParent GetBubbleParent();
}

/// <summary>
/// Handlers receive events of type T that are bubbled along the chain GetBubbleParent forms.
/// </summary>
public interface ICustomRoutedEventBubbler<T> : IBubbleGetParent where T : RoutedEventArgsCustom
{
	void HandleBubbledEvent(object sender, T args);
}

public interface IDefocuser
{
	void Defocus();
}

public interface IEnsureDefocusAction
{
	void EnsureDefocusAction();
}

public interface IRangingControl
{
	bool IsInModeThatRanges { get; }

	System.Collections.Generic.List<XPosCalculator2> PosXSubscribedTo { get; }

	BarVisualRep ParentContainer { get; }

	IMusObjPlaceHolder MusicRepresentation { get; }

	void CalcAOI_Request(bool requireRenderPass);

	XPosCalculator2[] GetPosXToSubscribeTo();
}

/// <summary>
/// TContents is the content type that a recyclable control attaches and detaches.
/// </summary>
public interface IRecyclable<TContents>
{
	void Attach_Override(TContents content);

	void Detach_Override();
}

public interface ISafeActionNotifee_Static : ISafeActionNotifiee, ISafeActionObject
{
	bool NotifyPersistsAfterDocumentCleared { get; }
}

public interface ISafeActionNotifiee : ISafeActionObject
{
	void NotifySafeActionStarted(object objThatInducedSafeAction);

	void NotifySafeActionsAllCompleted(SafeActionHelper me);
}
