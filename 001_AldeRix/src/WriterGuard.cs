/*
 * Takes a write lock on the given ReaderWriterLockSlim when constructed and releases it on the
 * first Dispose, then clears its reference so that a second Dispose throws
 * ObjectDisposedException.
 */
using System;
using System.Threading;

namespace AldeRix
{
    public class WriterGuard : IDisposable
    {
        private ReaderWriterLockSlim _readerWriterLock;

        public WriterGuard(ReaderWriterLockSlim readerWriterLock)
        {
            _readerWriterLock = readerWriterLock;
            _readerWriterLock.EnterWriteLock();
        }

        private bool IsDisposed => _readerWriterLock == null;

        public void Dispose()
        {
            if (IsDisposed) throw new ObjectDisposedException(ToString());
            if (_readerWriterLock.IsWriteLockHeld) _readerWriterLock.ExitWriteLock();
            _readerWriterLock = null;
        }
    }
}
