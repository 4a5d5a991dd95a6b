/*
 * Pairs an action kind with an optional data payload, and sorts kinds through two static lookups.
 * Both lookups switch over the same nine kinds and throw NotSupportedException for any other
 * value, so a new ActionRequestType member needs a case in each switch.
 */
using System;

namespace DRWPF.ControlLibrary
{
    public struct ActionRequest
    {
        public ActionRequestType ActionType;
        /// <summary>
        /// Payload whose meaning depends on ActionType; the one-argument constructor leaves it
        /// null.
        /// </summary>
        public object AssociatedData;
        public ActionRequest(ActionRequestType type)
            :
            this(type, null)
        { 
        }
        public ActionRequest(ActionRequestType type, object assocData)
        {
            ActionType = type;
            AssociatedData = assocData;
        }

        /// <summary>
        /// Every listed kind returns false, so this never yields true; the switch still makes an
        /// unlisted kind throw rather than fall back to a default.
        /// </summary>
        public static bool RequiresLoadComplete(ActionRequest a)
        {
            switch (a.ActionType)
            {
                case ActionRequestType.GenericFunc:
                    return false;
                case ActionRequestType.SelectMe:
                    return false;
                case ActionRequestType.SelectMeAdd:
                    return false;
                case ActionRequestType.SelectMeOnly:
                    return false;
                case ActionRequestType.AutoDefocus_ShowBlocker:
                    return false;
                case ActionRequestType.AutoDefocus_CollapseBlocker:
                    return false;
                case ActionRequestType.SetBusyIndicator:
                    return false;
                case ActionRequestType.DeselectAll:
                    return false;
                case ActionRequestType.EditMIDIData:
                    return false;
                default:
                    throw new NotSupportedException("Unknown type");
            }
        }
        /// <summary>
        /// Only GenericFunc returns false; the other eight listed kinds return true, and any
        /// unlisted value throws.
        /// </summary>
        public static bool IsBubbleType(ActionRequest a)
        {
            switch (a.ActionType)
            {
                case ActionRequestType.GenericFunc:
                    return false;
                case ActionRequestType.SelectMe:
                    return true;
                case ActionRequestType.SelectMeAdd:
                    return true;
                case ActionRequestType.SelectMeOnly:
                    return true;
                case ActionRequestType.AutoDefocus_ShowBlocker:
                    return true;
                case ActionRequestType.AutoDefocus_CollapseBlocker:
                    return true;
                case ActionRequestType.SetBusyIndicator:
                    return true;
                case ActionRequestType.DeselectAll:
                    return true;
                case ActionRequestType.EditMIDIData:
                    return true;
                default:
                    throw new NotSupportedException("Unknown type");
            }
        }
    }
}
