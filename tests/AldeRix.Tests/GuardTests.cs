using System;
using System.Threading;
using AldeRix;
using Xunit;

// Mono 6.8 now and then crashes (SIGSEGV) when the test classes run on parallel threads.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AldeRix.Tests
{
    /// <summary>
    /// The trust list, file cache, log and monitor lists all rest on these guards releasing exactly
    /// what they took.
    /// </summary>
    public class GuardTests
    {
        [Fact]
        public void UpgradeTakesTheWriteLockOnlyAroundTheChange()
        {
            var rwLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
            using (var upgradeable = new UpgradeableGuard(rwLock))
            {
                using (upgradeable.UpgradeToWriterLock())
                {
                    Assert.True(rwLock.IsWriteLockHeld);
                }

                Assert.False(rwLock.IsWriteLockHeld);
                Assert.True(rwLock.IsUpgradeableReadLockHeld);
            }

            Assert.False(rwLock.IsUpgradeableReadLockHeld);
        }

        [Fact]
        public void ASecondDisposeOfAReaderDoesNothingAndOfAWriterThrows()
        {
            var rwLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
            var reader = new ReaderGuard(rwLock);
            reader.Dispose();
            reader.Dispose();
            Assert.Equal(0, rwLock.CurrentReadCount);

            var writer = new WriterGuard(rwLock);
            writer.Dispose();
            Assert.False(rwLock.IsWriteLockHeld);
            Assert.Throws<ObjectDisposedException>(() => writer.Dispose());
        }
    }
}
