/*
 * Takes a read lock on the given ReaderWriterLockSlim when constructed and releases it on Dispose,
 * for use in using blocks; Dispose skips the exit if this thread holds no read lock.
 */
using System;
using System.Threading;

namespace AldeRix
{
    public class ReaderGuard : IDisposable
    {
        private readonly ReaderWriterLockSlim _readerWriterLock;

        public ReaderGuard(ReaderWriterLockSlim readerWriterLock)
        {
            _readerWriterLock = readerWriterLock;
            _readerWriterLock.EnterReadLock();
        }

        public void Dispose()
        {
            if (_readerWriterLock.IsReadLockHeld) _readerWriterLock.ExitReadLock();
        }
    }
}
