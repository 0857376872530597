using System;
using System.Threading;

namespace AldeRix
{
    /// <summary>
    /// Holds an upgradeable read lock until Dispose, so readers still get in while the holder
    /// looks; UpgradeToWriterLock takes the write lock only around a change. Dispose releases the
    /// upgradeable lock only if this thread holds it, so a second Dispose does nothing.
    /// </summary>
    public class UpgradeableGuard : IDisposable
    {
        private readonly ReaderWriterLockSlim _readerWriterLock;

        public UpgradeableGuard(ReaderWriterLockSlim readerWriterLock)
        {
            _readerWriterLock = readerWriterLock;
            _readerWriterLock.EnterUpgradeableReadLock();
        }

        /// <summary>
        /// The returned guard leaves the write lock when disposed; the upgradeable lock stays held.
        /// </summary>
        public IDisposable UpgradeToWriterLock()
        {
            return new WriterGuard(_readerWriterLock);
        }

        public void Dispose()
        {
            if (_readerWriterLock.IsUpgradeableReadLockHeld) _readerWriterLock.ExitUpgradeableReadLock();
        }
    }
}
