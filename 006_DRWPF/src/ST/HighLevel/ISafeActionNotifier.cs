/*
 * Reports safe actions through start and completion events and an in-progress flag.
 */
using System;

namespace ST.HighLevel
{




    public interface ISafeActionNotifier
    {
        event EventHandler SafeActionsStarted;
        event EventHandler SafeActionsCompleted;
        Boolean SafeActionInProgress { get; }
    }
}
