using System;
using System.Threading;

namespace ST.HighLevel
{
    /// <summary>
    /// The first running instance of the program is the master: it is the one that creates the
    /// named mutex of the signed-in user's session, whose handle it keeps until it is disposed or
    /// exits. Instances started while a handle is open are slaves.
    /// </summary>
    public sealed class MasterSlaveInstanceAllocator : IMasterSlaveInstanceAllocator, IDisposable
    {
        private const string MutexName = @"Local\Pritezo_MasterInstance";

        private readonly Mutex mutex;

        public bool IsMasterProcess { get; }

        public MasterSlaveInstanceAllocator()
        {
            mutex = new Mutex(false, MutexName, out bool createdNew);
            IsMasterProcess = createdNew;
        }

        public void Dispose() => mutex.Dispose();
    }
}
