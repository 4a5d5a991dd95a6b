/*
 * Holds at most one pending "bump" action for a session, with its SafeActionType, and decides when
 * to run it. SetBumpAction_Step1 stores the action and suppresses it, and SetBumpAction_Step2
 * lifts the suppression, so offers made between the two calls cannot fire it. After that,
 * OfferExecuteBump logs, runs and clears the pending action when the offered type is incompatible
 * with the stored one. Clear drops the action without running it.
 */
using System;
using DRWPF.HighLevel;

namespace DRWPF.SydeRio
{
    public class SafeActionHelperSafetyNet
    {
        Action endActionBump;
        SafeActionType endActionBump_ActionType;

        Session sess;

        /// <summary>
        /// True from Step1 until Step2; while set, offers are ignored.
        /// </summary>
        bool bumpSuppressed;

        public SafeActionHelperSafetyNet(Session s)
        {
            this.sess = s;
        }

        //Nobody has to call this blindly - only for those actions where we know that a safe action is appropriate in some cases but not in others..
        public void OfferExecuteBump(SafeActionType sat)
        {
            // Nothing happens when no action is pending or the pending one is still suppressed.
            if(endActionBump != null)
            {
                if(bumpSuppressed == false)
                {
                    // A compatible offer leaves the action pending for a later offer.
                    if(this.ActionsAreCompatible(sat) == false)
                    {
                        string msg = "End Action Bump was used! " +
                                    "Safe Action For Bump Was " + GenMethods.NullToWordNull(this.endActionBump_ActionType) +
                                    "... New safe action type was " + sat.ToString();
                        ErrorLogger.LogError_NonFatal_Async_OBSELETE(null, false, msg);
                        endActionBump();
                        // Clearing after running ensures a pending action runs at most once.
                        this.Clear();
                    }
                }
            }
        }

        public void SetBumpAction_Step1(Action ac, SafeActionType sat)
        {
            // Suppression is set before any old action runs and stays set until Step2.
            bumpSuppressed = true;
            if(endActionBump != null)
            {
                // If a bump is already pending, that old action runs first. The new action ac
                // then takes its place.
                endActionBump();
                endActionBump = ac;
                endActionBump_ActionType = sat;
            }
            else
            {
                endActionBump = ac;
                endActionBump_ActionType = sat;
            }            
        }
        public void SetBumpAction_Step2()
        {
            bumpSuppressed = false;
        }

        internal void Clear()
        {
            this.endActionBump = null;
            // Only the action and its type are reset; the type becomes 0, and bumpSuppressed is
            // left as it was.
            this.endActionBump_ActionType = 0;
        }

        private bool ActionsAreCompatible(SafeActionType sat)
        {
            // Only a pending ChangeClef action accepts any offers: change_Safe_Type or another
            // ChangeClef. Every other stored type rejects all offers.
            if (this.endActionBump_ActionType == SafeActionType.SafeActionType_ChangeClef)
            {
                return sat == SafeActionType.change_Safe_Type
                        || sat == SafeActionType.SafeActionType_ChangeClef;
            }
            else if (this.endActionBump_ActionType == SafeActionType.change_RE_or_PC_no)
            {
                return false;
            }
            return false;
        }
    }
}
