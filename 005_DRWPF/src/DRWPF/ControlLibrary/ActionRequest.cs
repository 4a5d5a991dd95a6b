/*
 * Pairs an ActionRequestType with an optional payload object, and offers two static checks on a
 * request's type; for now both checks know only the None type.
 */
using System;

namespace DRWPF.ControlLibrary
{
    public struct ActionRequest
    {
        public ActionRequestType ActionType;
        public object AssociatedData;
        public ActionRequest(ActionRequestType type) : this(type, null) { }
        /// <summary>
        /// The payload is stored as given and may stay null, as it does through the one-argument
        /// constructor.
        /// </summary>
        public ActionRequest(ActionRequestType type, object assocData)
        {
            ActionType = type;
            this.AssociatedData = assocData;
        }
        /// <summary>
        /// Returns false for None; any other type throws NotSupportedException, so new request
        /// types need a case here before callers can classify them.
        /// </summary>
        public static bool RequiresLoadComplete(ActionRequest a)
        {
            switch (a.ActionType)
            {
                case ActionRequestType.None:
                    return false;
                default:
                    throw new NotSupportedException("Unknown type");
            }
        }
        /// <summary>
        /// Same rule as RequiresLoadComplete: only None is classified (as false), and every other
        /// type throws.
        /// </summary>
        public static bool IsBubbleType(ActionRequest a)
        {
            switch (a.ActionType)
            {
                case ActionRequestType.None:
                    return false;
                default:
                    throw new NotSupportedException("Unknown type");
            }
        }
    }
}
