using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using CT;

// This is a stylistic thing. I simply gave the namespace name the highest used precedence for the collision problem

namespace CommonExtensions
{
	// this is the one object that can be both main thread or not for aall interthread algorythms
	
	// NEW extension version which supports lock reporting. Does affect interswitch speed less than 10% so probably worth it
	// really should only use in proprietary applications

	/**
	 * This version of SendImmediate uses my main thread lock mechanism. With locking info, transitions into the main thread required to resolve a library lock can run to completion even if
	 * another thread is blocking, either by wait or threading lockset lock, as long as that thread will eventually unblock. Without this the main thread can be trapped in
	 * this call.This greatly reduces the chance for the main thread to end up with no other option but to block on any application lock, or throw an exception.
	 * */

	public static class IListExtensions
	{
		public static void AddHandler<T>(this IList<T> t, NotifyCollectionChangedEventHandler h)
		{
			var observed = t as System.Collections.ObjectModel.ObservableCollection<T>;
			if (observed == null) return;
			observed.CollectionChanged += h;
		}
		public static void RemoveHandler<T>(this IList<T> t, NotifyCollectionChangedEventHandler h)
		{
			var observed = t as System.Collections.ObjectModel.ObservableCollection<T>;
			if (observed == null) return;
			observed.CollectionChanged -= h;
		}
	}

   public class ShutdownInProgressException : Exception
   {
	   public ShutdownInProgressException()
		   : base("Shutdown in progress. Transition to main thread is unavailable.")
	   {

	   }
   }
	public static class DispatcherExtensions
	{
		static MainThreadLockInfo mtli = null;
		/// <summary>
		/// One lock record serves the whole process and takes its default owner from the first
		/// dispatcher passed in. CompareExchange keeps a single instance when threads race.
		/// </summary>
		static MainThreadLockInfo mainthreadlock(Dispatcher d)
		{
			if (mtli == null) Interlocked.CompareExchange(ref mtli, new MainThreadLockInfo(d), null);
			return mtli;
		}
		/// <summary>
		/// Runs inline when there is no dispatcher or the caller is already on its thread.
		/// Otherwise the caller is registered as a waiter before blocking. If the call throws
		/// before the delegate starts, entered is still false and the registration is withdrawn.
		/// Exceptions from g arrive wrapped by DynamicInvoke.
		/// </summary>
		public static object ImmediateSend(this Dispatcher self, TimeSpan sp, Delegate g, params object[] args)
		{
			if (self == null) return g.DynamicInvoke(args);
			if (self.CheckAccess()) return g.DynamicInvoke(args);
			if (self.HasShutdownStarted) throw new ShutdownInProgressException();
			MainThreadLockInfo mt = mainthreadlock(self);
			Thread t = mt.BeginWait();
			bool entered = false;
			try
			{
				return self.Invoke(new Func<Object>(() =>
				{
					entered = true;
					try
					{
						mt.TakeOwnership(t);
						return g.DynamicInvoke(args);
					}
					finally
					{
						mt.ReleaseOwnership(t);
					}
				}), sp);
			}
			finally
			{
				if (!entered) mt.AbandonWait(t);
			}
		}

		/// <summary>
		/// Waits up to a day. The delegate's exception is unwrapped on the dispatcher thread and
		/// raised again in the caller. When the delegate runs, TakeOwnership has already withdrawn
		/// the waiter entry, so only a failure of Invoke itself needs AbandonWait.
		/// </summary>
		public static object ImmediateSend(this Dispatcher self, Delegate g)
		{
			if (self == null) return g.DynamicInvoke();
			if (self.CheckAccess()) return g.DynamicInvoke();

			if (self.HasShutdownStarted) throw new ShutdownInProgressException();
			MainThreadLockInfo mt = mainthreadlock(self);
			Thread t = mt.BeginWait();
			Exception whileinvoking = null;
			Object result = null;
			try
			{
				result = self.Invoke(new Func<Object>(() => 
				{
					try
					{
						mt.TakeOwnership(t);
						return g.DynamicInvoke();
					}
					catch (System.Reflection.TargetInvocationException tie)
					{
						whileinvoking = tie.InnerException;
						return null;
					}
					finally
					{
						mt.ReleaseOwnership(t);
					}
				}), TimeSpan.FromDays(1));
			}
			catch
			{
				mt.AbandonWait(t);
				throw;
			}
			if (whileinvoking != null) throw whileinvoking;
			return result;
		}

		/// <summary>
		/// Returns null when no marshalling is needed. The returned action posts asynchronously and
		/// does not wait.
		/// </summary>
		public static Action<Action> TestNeedDispatcher(Object targ)
		{
			DispatcherObject dob = targ as DispatcherObject;
			if (dob == null) return null;
			if (dob.Dispatcher.CheckAccess()) return null;
			return (act) => dob.Dispatcher.BeginInvoke(act);
		}

		// these would be "Affine" with respect to <targ>

		public static void RunInContextAffine(Object targ, Action a)
		{
			DispatcherObject dob = targ as DispatcherObject;
			if (dob != null && !dob.Dispatcher.CheckAccess())
				dob.Dispatcher.BeginInvoke(a);
			else a();
		}

		// c# scripts should use Task.Function.
		// Target notifications and so forth should use Task.Function
		public static Object GetInContextAffine(Object targ, Func<Object> f)
		{
			DispatcherObject dob = targ as DispatcherObject;
			// important -- if we ever attach target to expressions again this has to be in a catch or whatever here
			if (dob != null && !dob.Dispatcher.CheckAccess())
				return dob.Dispatcher.Invoke(f, TimeSpan.FromSeconds(120));
			return f();
		}
	}
	/// <summary>
	/// While a cross-thread request runs, owner is the requesting thread. Otherwise it is the
	/// dispatcher thread, and owners lists each distinct non-null one.
	/// </summary>
	public class MainThreadLockInfo : ILockInfo
	{
		public static List<Thread> mtwaiters = new List<Thread>();
		public Thread owner { get;set;}

		public Thread[] owners
		{
			get
			{
				return (new Thread[]{owner,defaultowner}).Distinct().Where(o=> o!=null).ToArray();
			}
		}
		public Boolean RemoveWaiter(Thread w) { return mtwaiters.Remove(w); }
		public void AddWaiter(Thread w) { mtwaiters.Add(w); }
		public Object waiton { get { return this; } } // <-- default version, can't be aggregate stuff
		public override string ToString()
		{
			return "Main Thread Access";
		}
		public MainThreadLockInfo(Dispatcher sp)
		{
			defaultowner=owner = sp.Thread;
		}

		public Thread defaultowner;
		/// <summary>
		/// The dispatcher thread itself is never registered as a waiter. Waiter entries are removed
		/// again by AbandonWait or TakeOwnership.
		/// </summary>
		public Thread BeginWait()
		{
			
			Thread whowants = Thread.CurrentThread;
			if (whowants == defaultowner) return whowants;
			lock (LockInfo.mutants)
			{
				LockInfo.DeadlockDetect(this, whowants);
			}
			return whowants;
		}
		public void AbandonWait(Thread thr)
		{
			if (thr == defaultowner) return;
			lock (LockInfo.mutants)
			{
				if (!RemoveWaiter(thr)) return;
				LockInfo.waitfor.Remove(thr);
			}
		}
		/// <summary>
		/// Done before request invocation
		/// </summary>
		/// <param name="thr"></param>
		public void TakeOwnership(Thread thr)
		{
			// Only a thread still registered as a waiter takes ownership, so a wait already
			// abandoned leaves owner alone.
			if (thr == defaultowner) return;
			lock (LockInfo.mutants)
			{
				if (!RemoveWaiter(thr)) return;
				owner = thr;
				LockInfo.waitfor.Remove(thr);
			}
		}
		public void ReleaseOwnership(Thread thr)
		{
			// Ownership returns to the dispatcher thread only when thr is the current owner.
			if (thr == defaultowner) return;
			lock (LockInfo.mutants){
				if (owner != thr) return;
				owner = defaultowner;
			}
		}
	}

}
