using System.Threading;

namespace Concurrency
{
  // the lock of a ThreadSafeDictionary; a struct, so that the field works unassigned
  internal struct SyncLock
  {
    #region Locking

    private SpinLock spinLock;

    /// <summary>
    /// A SpinLock is not reentrant, so every acquire needs one release before the same thread
    /// acquires again.
    /// </summary>
    public void AcquireAllLocks()
    {
      bool taken = false;
      spinLock.Enter(ref taken);
    }

    public void ReleaseAllLocks()
    {
      spinLock.Exit();
    }

    #endregion
  }
}
