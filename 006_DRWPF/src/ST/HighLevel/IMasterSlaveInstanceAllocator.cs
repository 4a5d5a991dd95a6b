/*
 * Exposes one read-only Boolean, IsMasterProcess, for whether this process is the master one.
 */
using System;

namespace ST.HighLevel
{
    public interface IMasterSlaveInstanceAllocator
    {
        Boolean IsMasterProcess { get; }
    }
}
