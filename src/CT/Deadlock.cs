/*
 * Tracks locks taken on arbitrary objects in a process-wide table, so that a thread about to wait
 * can first look for a cycle of waiting threads and throw DeadLockException instead of blocking.
 * Every acquire, ownership change and release runs under a monitor on LockInfo.mutants, while the
 * actual wait (a Semaphore for exclusive locks, a ReaderWriterLockSlim for read/write locks)
 * happens outside that monitor. ObjectLock and RWLock are single-use handles: they call Acquire,
 * wait if a handle came back unowned, then call TakeOwnership or Abandon. UnLock calls
 * ReleaseOwnership, which removes the table entry once no owner or waiter remains. betterlock and
 * rwlock wrap the handles for using blocks with a timeout.
 */
using System;
using System.Collections;
using System.Threading;
using System.Collections.Generic;
using System.Linq;

namespace CT
{
	using Math = System.Math;
	public class DeadLockException : Exception
	{
		public DeadLockException(): base("Deadlock detected in objectlocks, thread id "+Thread.CurrentThread.ManagedThreadId) { }
		/// <summary>
		/// Builds the report one pair at a time by recursing on the rest of the sequence, so the
		/// text lists the wait chain in the order DeadlockDetect recorded it. Any exception ends
		/// the whole report as an empty string rather than escaping from exception construction.
		/// </summary>
		static string GetAssociatedStacks (IEnumerable<KeyValuePair<Thread,ILockInfo>> threads) {
			if (threads == null) return string.Empty;
			try {
				var kvp = threads.FirstOrDefault();
				if (kvp.Value == null) return string.Empty;
				var thr = kvp.Key;
				var stack = string.Empty;
				// The calling thread's own stack is left out because it is already in the
				// exception's own trace.
				if (thr != Thread.CurrentThread) {
					// Another thread's stack can only be captured while it is suspended. It is
					// resumed on every path, also when the runtime can't take its stack.
					thr.Suspend();
					try { stack = new System.Diagnostics.StackTrace(thr,true).ToString(); }
					finally { thr.Resume(); }
				}
				var ownedby = kvp.Value;
				return "  ---- Thread involved in near-deadlock, id "+thr.ManagedThreadId+" ------\r\n"+
						"   Thread waits to access object " + ownedby.waiton.ToString() + " owned by thread id(s) "+string.Join(",",ownedby.owners.Select(omi=>omi.ManagedThreadId.ToString()).ToArray())+"\r\n"+
						stack + GetAssociatedStacks(threads.Skip(1));
			} catch {
				return string.Empty;
			}
		}
		public DeadLockException(List<KeyValuePair<Thread,ILockInfo>> threads): base("Deadlock detected in object locks, thread id "+Thread.CurrentThread.ManagedThreadId) {
			// The chain report goes into Data rather than the message, so the message stays short.
			Data["AdditionalInfo"] = GetAssociatedStacks(threads);
		}
	}

	/// <summary>
	/// Read/write lock record, one per locked object, keyed by that object in LockInfo.mutants.
	/// Several threads can be listed as owners at once while they share the read lock.
	/// </summary>
	public class RWLockInfo : ILockInfo
	{
		internal ReaderWriterLockSlim rws = null;
		List<Thread> rwwaiters = null;
		public Thread[] owners { get; set; }
		public bool RemoveWaiter(Thread w) { return rwwaiters.Remove(w); }
		public void AddWaiter(Thread w) { if (rwwaiters == null) rwwaiters = new List<Thread>(); rwwaiters.Add(w); }
		public object waiton {get;internal set;}
		/// <summary>
		/// Enters the lock on the creating thread at once, because ReaderWriterLockSlim has thread
		/// affinity: the thread that enters must be the one that exits in ReleaseOwnership.
		/// </summary>
		RWLockInfo(object iw, bool initialownread, Thread nwowner)
		{
			waiton = iw;
			rws = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
			if (initialownread) rws.EnterReadLock(); else rws.EnterWriteLock();
			owners = new Thread[] { nwowner };
		}
		/// <summary>
		/// Returns a record the caller already owns, a record the caller must still wait on
		/// (registered as a waiter by DeadlockDetect), or null when the calling thread already
		/// holds this lock, so the nested call has nothing of its own to release.
		/// </summary>
		internal static RWLockInfo Acquire(object o, bool forread)
		{
			RWLockInfo rwli = null;
			ILockInfo li = null;
			Thread thr = Thread.CurrentThread;
			lock (LockInfo.mutants)
			{
				if (!LockInfo.mutants.TryGetValue(o, out li))
				{ // nonexistent - it's our lock
					LockInfo.CheckPrio(o, thr);
					LockInfo.mutants[o] = rwli = new RWLockInfo(o, forread, thr);
					return rwli;
				}
				rwli = li as RWLockInfo;
				if (rwli == null)
					throw new Exception("Mixed lock types on same object");
				if (rwli._OwnedBy(thr))
				{
					// A thread holding only the read lock cannot upgrade through this path.
					// Failing here avoids waiting on a write lock it would block itself.
					if (!forread && !rwli.rws.IsWriteLockHeld)
						throw new LockRecursionException("Write lock requested while only the read lock is held");
					return null;
				}
                LockInfo.CheckPrio(o, thr);
				// A zero timeout only tries the lock. Blocking here would hold the global monitor
				// and stall every other lock operation.
				if (forread ? rwli.rws.TryEnterReadLock(0) : rwli.rws.TryEnterWriteLock(0))
				{ // SUCCESS, no deadlock
					rwli._AddOwner(thr);
					return rwli;
				}
				// On a cycle DeadlockDetect throws, and the global monitor is released as the
				// exception leaves the lock block.
				if (!LockInfo.DeadlockDetect(li, thr))
				    return null;
			}
			return rwli;
		}
		public bool InRead { get { return rws.IsReadLockHeld; } }
		internal bool _OwnedBy(Thread t)
		{
			return owners.Contains(t);
		}
		internal void _AddOwner(Thread t)
		{
			// Owners are replaced by new arrays under the global monitor, so code that read the
			// old array keeps a consistent copy.
			owners = owners.Union(new Thread[] { t }).ToArray();
		}
		public bool Owned
		{
			get
			{
				return _OwnedBy(Thread.CurrentThread);
			}
		}
		internal bool WaitRead(int mill)
		{
			return rws.TryEnterReadLock(mill);
		}
		internal bool WaitWrite(int milli)
		{
			return rws.TryEnterWriteLock(milli);
		}
		/// <summary>
		/// Called after a successful wait. If the thread is no longer listed as a waiter, nothing
		/// is recorded.
		/// </summary>
		internal void TakeOwnership()
		{
			Thread thr = Thread.CurrentThread;
			lock (LockInfo.mutants)
			{
				if(!RemoveWaiter(thr))
					return;
				_AddOwner(thr);
				LockInfo.waitfor.Remove(thr);
			}
		}
		/// <summary>
		/// Called after a timed-out wait, so the thread never entered rws. It may be the last user,
		/// so the record can be discarded.
		/// </summary>
		internal void Abandon()
		{
			Thread thr = Thread.CurrentThread;
			lock (LockInfo.mutants)
			{
				if(!RemoveWaiter(thr))
					return;
				LockInfo.waitfor.Remove(thr);
				Discard();
			}
		}
		/// <summary>
		/// Removes the table entry and disposes rws once no owner and no waiter remain. The next
		/// Acquire on the same object then builds a fresh record.
		/// </summary>
		bool Discard()
		{
			// ASSUMES the global lock is still in place
			// check if the lock is completely unused - if so we'll need to reclaim it
			if (!owners.Any() && (rwwaiters == null || !rwwaiters.Any()))
			{
				LockInfo.mutants.Remove(waiton);
				rws.Dispose();
				return true;
			}
			return false;
		}
		internal void ReleaseOwnership()
		{
			Thread thr = Thread.CurrentThread;
			lock (LockInfo.mutants)
			{  // always has to be exclusive
				if (!owners.Contains(thr)) return;
				owners = owners.Except(new[] { thr }).ToArray();
				// Exits whichever mode the current thread holds. This must run on the thread that
				// entered, which the owner check above ensures.
				if (rws.IsWriteLockHeld) rws.ExitWriteLock(); else if (rws.IsReadLockHeld) rws.ExitReadLock();
				Discard();
			}
		}
	}


	// Assume this is compile time known - only set once,
	// so should be effectively static over its lifetime
	public class LockPriority
	{
		/// <summary>
		/// Reassigned to a new array on each registration. CheckPriority copies the reference first
		/// so it iterates over one snapshot.
		/// </summary>
		internal static KeyValuePair<Type, int>[] prioritytypes = new KeyValuePair<Type, int>[0];
		public LockPriority(Type t, int n)
		{
			// The stored value is n capped at 1 by Math.Min, for example 5 becomes 1 and -3 stays
			// -3.
			var newone = new KeyValuePair<Type, int>(t, Math.Min(n, 1));
			prioritytypes = prioritytypes.Concat(new[] { newone }).ToArray();
		}
		/// <summary>
		/// Matches the exact runtime type only, so a derived type yields 0. If a type was
		/// registered twice, the first entry wins.
		/// </summary>
		public static int CheckPriority(object o)
		{
			if (o == null) return 0;
			var prios = prioritytypes;
			if (prios.Length == 0) return 0;
			Type t = o.GetType();
			foreach (var kv in prios)
			{
				if (kv.Key == t) return kv.Value;
			}
			return 0;
		}
	}

	public class LockOutOfOrderException : Exception
	{
		public object Cause { get; private set; }
		public LockOutOfOrderException(object o) : base("Locks obtained out of order") { Cause = o; }
	}

	public class LockInfo : ILockInfo
	{
		/// <summary>
		/// Maps each locked object to its lock record, and doubles as the single monitor that
		/// guards all lock bookkeeping in this file.
		/// </summary>
		public static Dictionary<object, ILockInfo> mutants = new Dictionary<object, ILockInfo>();

		/// <summary>
		/// Holds at most one entry per thread: the lock it is currently waiting for. DeadlockDetect
		/// follows these entries to walk wait chains.
		/// </summary>
		public static Dictionary<Thread, ILockInfo> waitfor = new Dictionary<Thread, ILockInfo>();
		List<Thread> lkwaiters = null;
		internal static void CheckPrio(object o, Thread thr)
		{
		}
		public Thread owner { get; internal set; }

		public Thread[] owners {
			get {
				if (owner == null) return new Thread[0];
				return new[] { owner };
			}
		}
		public bool RemoveWaiter(Thread w) { return lkwaiters.Remove(w); }
		public void AddWaiter(Thread w) { if (lkwaiters == null) lkwaiters = new List<Thread>(); lkwaiters.Add(w); }
		public object waiton {get; internal set;}
		/// <summary>
		/// Created lazily with count 0 and maximum 1 the first time someone has to wait, so an
		/// uncontended lock never allocates it.
		/// </summary>
		internal Semaphore m = null;
		LockInfo(object iw, Thread nwowner)
		{
			waiton = iw;
			owner = nwowner;
		}
		/// <summary>
		/// Same return contract as RWLockInfo.Acquire. A brand-new record is owned by the caller
		/// immediately, so no semaphore is involved.
		/// </summary>
		internal static LockInfo Acquire(object o)
		{
			ILockInfo li = null;
			LockInfo locker = null;
			lock (mutants)
			{
				Thread thr = Thread.CurrentThread; // NOTE the global lock to avoid deadlock in lock acquisition
				if (!mutants.TryGetValue(o, out li))
				{ // nonexistent - it's our lock
					CheckPrio(o, thr);
					mutants[o] = locker = new LockInfo(o, thr);
					return locker;
				}
				locker = li as LockInfo;
				if (locker == null)
					throw new Exception("Mixed lock types on same object");
				if (locker.owners.Contains(thr))
					return null;
                CheckPrio(o, thr);
				if (!DeadlockDetect(li, thr))
					return null;
				if (locker.m == null) locker.m = new Semaphore(0, 1);
			}
			return locker;
		}
		public bool Owned { get { return owner == Thread.CurrentThread; } }
		public bool Wait(int mill) { return m.WaitOne(mill); }
		internal void TakeOwnership()
		{
			Thread thr = Thread.CurrentThread;
			lock (mutants)
			{
				if (!RemoveWaiter(thr))
					return;
				owner = thr;
				waitfor.Remove(thr);
			}
		}
		internal void Abandon()
		{
			Thread thr = Thread.CurrentThread;
			lock (mutants)
			{
				if (!RemoveWaiter(thr))
					return;
				waitfor.Remove(thr);
				Discard();
			}
		}
		internal void ReleaseOwnership()
		{
			Thread thr = Thread.CurrentThread;
			// The semaphore is released while the global lock is held, so an abandoning waiter
			// cannot close it first.
			lock (mutants)
			{  // always has to be exclusive
				if (owner != thr) return;
				owner = null;
				// If nobody is waiting, the record is gone and there is no one to signal.
				// Otherwise one Release wakes a single waiter, which then takes ownership.
				if (Discard()) return;
				// if we don't discard, is there anyone waiting? In which case we should ping them...
				if (m != null) m.Release();
			}
		}

		bool Discard() {
			// check if the lock is completely unused - if so we'll need to reclaim it
			// ASSUMES the global lock is still in place
			if (owner == null && (lkwaiters == null || !lkwaiters.Any()))
			{
				mutants.Remove(waiton);
				if (m != null) m.Close();
				return true;
			}
			return false;
		}
		/// <summary>
		/// Breadth-first walk from the owners of start: for each owner, find the lock it waits for
		/// and check whether the requesting thread owns it. Example: A holds X and waits for Y, and
		/// B holds Y and now requests X. Owners of X are {A}, waitfor[A] is Y, and Y's owners
		/// contain B, so it throws with the chain (B,X),(A,Y). If no cycle is found, thr is
		/// registered as a waiter on start.
		/// </summary>
		public static bool DeadlockDetect(ILockInfo start, Thread thr)
		{ // ASSUMES the global lock is in place
			Thread[] starts = start.owners;
			// WE ALREADY OWN THE LOCK
			if (starts.Contains(thr))
			{
				return false;
			}
			var waitlist = new List<KeyValuePair<Thread, ILockInfo>>();
			waitlist.Add(new KeyValuePair<Thread,ILockInfo>(thr, start));
			// Each thread is queued at most once, so a cycle that does not include thr cannot loop
			// forever.
			var donethreads = new HashSet<Thread>(starts); // keep track and stop infinite recursion - potential deadlocks also...
			var nextchecks = new Queue<Thread>(starts);
			while (nextchecks.Any())
			{
				var thrtest = nextchecks.Dequeue();
				ILockInfo bigmutant = null;
				if (!waitfor.TryGetValue(thrtest, out bigmutant))
					continue;
				waitlist.Add(new KeyValuePair<Thread,ILockInfo>(thrtest,bigmutant));
				// who owns that?
				Thread[] aboutto = bigmutant.owners;
				if (aboutto.Contains(thr))
					throw new DeadLockException(waitlist);
				// and who's waiting for them on RW contention
				foreach(var td in aboutto)
					if (donethreads.Add(td))
						nextchecks.Enqueue(td);
			}
			start.AddWaiter(thr);
			waitfor[thr] = start;
			return true;
		}
	}

	// You can only release a given lock once. It's not that sort of a lock.
	public class RWLock
	{
		RWLockInfo mine = null;
		public RWLock()
		{
		}
		/// <summary>
		/// A null return from Acquire means an outer handle on this thread already holds the lock.
		/// mine stays null, so this handle's UnLock does nothing. A negative milli waits forever.
		/// </summary>
		public bool LockRead(object o, int milli)
		{
			if (o == null)
				throw new InvalidOperationException("Can't lock the null value");
			if (mine != null)
				throw new System.Threading.LockRecursionException("RWLocks are not reusable");
			mine = RWLockInfo.Acquire(o, true);
			if (mine == null)
				return true;
			if (mine.Owned)
				return true;
			if (mine.WaitRead(milli))
			{
				mine.TakeOwnership();
				return true;
			}
			mine.Abandon();
			return false;
		}
		public bool LockWrite(object o, int milli)
		{
			if (o == null)
				throw new InvalidOperationException("Can't lock the null value");
			if (mine != null)
				throw new System.Threading.LockRecursionException("RWLocks are not reusable");
			mine = RWLockInfo.Acquire(o, false);
			if (mine == null)
				return true;
			if (mine.Owned)
				return true;
			if (mine.WaitWrite(milli))
			{
				mine.TakeOwnership();
				return true;
			}
			mine.Abandon();
			return false;
		}
		public void LockRead(object o)
		{
			if (!LockRead(o, -1))
				throw new Exception("Abandoned read lock");
		}
		public void LockWrite(object o)
		{
			if (!LockWrite(o, -1))
				throw new Exception("Abandoned write lock");
		}
		public void UnLock()
		{
			// Exchange clears the handle atomically, so repeated or concurrent UnLock calls
			// release at most once.
			var lktemp = Interlocked.Exchange(ref mine, null);
			if (lktemp == null) return;
			lktemp.ReleaseOwnership();
		}
	}

	/// <summary>
	/// Common view of both lock kinds, letting DeadlockDetect follow chains that mix exclusive and
	/// read/write locks.
	/// </summary>
	public interface ILockInfo
	{
		Thread[] owners { get; }
		bool RemoveWaiter(Thread waswaiting);
		void AddWaiter(Thread nowwaiting);
		object waiton { get; }
	}
	public class ObjectLock
	{
		LockInfo mine = null;
		public bool Reentrant = false;
		public ObjectLock()
		{
		}
		/// <summary>
		/// When the calling thread already holds the object, Reentrant decides whether this is
		/// allowed (returning true while holding nothing) or throws.
		/// </summary>
		public bool Lock(object o, int milli)
		{
			if (o == null)
				throw new InvalidOperationException("Can't lock the null value");
			if (mine != null)
				throw new System.Threading.LockRecursionException("ObjectLocks are non-reentrant");
			mine = LockInfo.Acquire(o);
			if(mine == null) {
				if(Reentrant) {
					return true;
				}
				throw new Exception("Reentrant access to protected resource is denied");
			}
			if (mine.Owned)
				return true;
			if (mine.Wait(milli))
			{
				mine.TakeOwnership();
				return true;
			}
			mine.Abandon();
			return false;
		}
		public void Lock(object o)
		{
			if (!Lock(o, -1))
				throw new AbandonedMutexException();
		}
		public void UnLock()
		{
			var lktemp = Interlocked.Exchange(ref mine, null);
			if (lktemp == null) return;
			lktemp.ReleaseOwnership();
		}
	}
	/// <summary>
	/// Locks in the constructor and unlocks in Dispose. Reentrant defaults to true here, and a
	/// timeout throws TimeoutException.
	/// </summary>
	public class betterlock : ObjectLock, IDisposable
	{
		/// <summary>
		/// Shared by betterlock and rwlock. Changing it affects every lock constructed afterwards.
		/// </summary>
		public static int wait_milli = 20000;
		public betterlock(object o)
		{
			Reentrant = true;
			if(!Lock(o, wait_milli))
				throw new TimeoutException("Timeout attempting to obtain lock: possible deadlock");
		}
		public betterlock(object o, bool reentrant)
		{
			Reentrant = reentrant;
			if(!Lock(o, wait_milli))
				throw new TimeoutException("Timeout attempting to obtain lock: possible deadlock");
		}
		public void Dispose()
		{
			UnLock();
		}
	}

	public class rwlock : RWLock, IDisposable
	{
		public rwlock(object o, bool read)
		{
			bool ok = false;
			if (read) ok = LockRead(o, betterlock.wait_milli); else ok = LockWrite(o, betterlock.wait_milli);
			if (!ok)
				throw new TimeoutException("Timeout attempting to obtain lock: possible deadlock");
		}
		public void Dispose() { UnLock(); }
	}

	public static class CircularityTesting
	{
		// simple comparison, but a testbed for general concepts
		public static bool SameThreadCircular(Thread computedby)
		{
			// True only when the given thread is the calling thread.
			return computedby == Thread.CurrentThread;
		}
	}
}

// Callers import the locks under these names; the locks themselves stand in CT.
namespace Deadlock { }
namespace Deadlock.Integration { }
namespace DeadLock { }
