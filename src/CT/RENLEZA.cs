global using RENLEZA = CT;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using System.Diagnostics;
using SD=System.Diagnostics;

using CommonExtensions;
using System.Runtime.InteropServices;
using Microsoft.Win32;


namespace CT
	{
	/// <summary>
	/// An IMarkDirty object with a stored (cached) value of type T, whose calculation is relatively expensive, and that
	/// is dependent on many other variables.  It uses the Pull formulation of computer execution -- it only computes
	/// a value when needed, that is, when a reference is made to its ultimate value with a call to Get().
	/// The cached value is usually stored as a field 'cached'.  A PullField starts in a dirty state, so the initial
	/// invocation of Get() will always trigger a computation.  In addition, it can receive notifications of being
	/// dirty and immediately recomputate its cached value. It decides whether the incoming value is different than its
	/// cache, and whenever it is different, it distributes its dirtiness its dependents.
	/// PullProperty is intended to be an alternative to C# properties, and data/listings sources, which cannot monitor
	/// when their value is accessed and the context of the access.
	/// </summary>
	/// <typeparam name="T">T is expected to be a classs type for which null represents an indeterminate value, but it may also be a value type.</typeparam>
	public class PullProperty<T>
		: MarkDirty, ICleanCalc
		{
		protected T cached; // the cached value, deposited by the new provider (strongly typed)
		/// <summary>
		/// Indeterminate may only be written while a calculation owns this property; any other
		/// write throws.
		/// </summary>
		public override bool Indeterminate { set {
			if (beingComputed == PullState.NoCompute)
				{
				ErrorManagement.ReportStackTrace(" ------ !!!! Detected access to a PullProperty's Indeterminate flag while not in a computing state!!!!-----\r\n");
				throw new Exception("Access to Indeterminate outside of calculation window.");
				}
			base.Indeterminate=value;
			} }
		/// <summary>
		/// 'generate' is a method that takes one IMarkDirty argument.  While it is computed, GENERAL program state MUST be
		/// properly established -- it will be called in an ASYNCHRONOUS THREAD.
		/// </summary>
		public Func<IMarkDirty, T> generate=null;
		/// <summary>
		/// Set while a synchronous computation was demanded by a caller; reported when the computed value gets wasted.
		/// </summary>
		bool demandsync=false;
		/// <summary>
		/// Controls whether we backtrack dependencies into the properties whose value were read during this property's
		/// generation functions.
		/// </summary>
		public bool MonitorChanges { get {
				return whenchanged!=null; }
			// Monitoring can be turned on but never off. Assigning false does nothing.
			set { if (!value) return;
				if (whenchanged!=null) return;
				whenchanged=new WeakHash();
				} }

		/// <summary>
		/// The inherited version records the dirty state: Begin the calculation based on a new value assigned to the property.
		/// </summary>
		protected virtual bool Assign(T newvalue)
			{
			bool	answer=true;
			// An indeterminate cache cannot count as evidence of stability, so the repeat counter
			// restarts.
			if (Indeterminate)
				stayedsame=0;
			else if (MonitorChanges)
				{
				// Counts repeats: for example, three equal results after a change make stayedsame
				// 3. The answer is then inverted, so true means "changed".
				answer=(RENLEZA.Enhanced.Equals(newvalue,cached));
				if (answer) { if (stayedsame<255) stayedsame++; }
				else stayedsame=0;
				// Without MonitorChanges every assignment counts as a change.
				answer=!answer;
				}
			cached=newvalue; // Sets it as clean.
			return answer;
			}

		/// <summary>
		/// The inherited version filters the cache to make sure it has legal contents.
		/// </summary>
		/// <param name="orig">THe provided raw cache value, prior to any user filtering.</param>
		/// <returns></returns>
		public virtual T CFilter(T orig) { return orig; }

		/// <summary>
		/// The filtered version of the current value.
		/// </summary>
		public T Current { get { return CFilter(cached); } }
		
		/// <summary>
		/// True during the portion of a calculation cycle while the current value of the property is being computed.
		/// </summary>
		protected PullState beingComputed=PullState.NoCompute;
		/// <summary>
		/// If specified, we receive notifications of changed values so we can keep track of how many unchanging values
		/// we receive. 
		/// </summary>
		protected WeakHash whenchanged=null; // strong references we handle dependencies to
		/// <summary>
		/// A value of 255 indicates that all values received since the last change were the same.  It saturates.
		/// </summary>
		protected byte stayedsame=0;


		/// <summary>
		/// Construct a pull property without initializing the cached value.  It will be initialized to null.
		/// </summary>
		public PullProperty()
			{
			PullPropTracking.Collect(this); // usual init for a pull property
			}
		/// <summary>
		/// Construct a pull property, initializing the cached value from the argument.
		/// </summary>
		/// <param name="init"></param>
		public PullProperty(T init)
			{
			cached=init; // stable (not dirty)
			PullPropTracking.Collect(this); // usual init for a pull property
			}

		/// <summary>
		/// This dependent wants MESSAGES for changes, d; is not receiving VALUES.
		/// </summary>
		/// <param name="m"></param>
		public override void Access(IMarkDirty m)
			{
			Get(m); // generate a temporary raw value, the user of this is ignoring anyway
			}


		/// <summary>
		/// Equality used by validation only. detail explains a HashSet&lt;int&gt; mismatch and
		/// stays null otherwise.
		/// </summary>
		protected virtual bool CacheEquality(T a,T b,out string detail)
			{
			detail=null; // don't add any detail when it's obvious.
			if (GeneralCompare.GenerallyEqual(a,b)) return true;
			if (a is HashSet<Int32> || b is HashSet<Int32>)
				{
				HashSet<Int32>	one=a as HashSet<Int32>, two=b as HashSet<Int32>;
				if (one==null || two==null) detail="Comparing a HashSet<int> with null or object of another type.";
				else if (one.Count!=two.Count) detail="HashSet<int> object have different number of items: "+one.Count+" versus "+two.Count;
				else  detail="HashSet<int> are of same size ("+(one.Count)+") but have different members.";
				}
			return false;
			}

		public void Examine(DoExamine h)
			{ int	quickid;
			// notice returns true for a property already visited in this examination, which stops
			// cycles and repeat logging.
			if (h.notice(this,out quickid)) return; // applied once only, kick up sub's sub trees.
			string indnt=new string(' ',h.depth*2);
			string message=indnt+"("+quickid+")"+ToString()+":\r\n";
			if (Dirty) message+=indnt+"  DIRTY\r\n";
			message+=indnt+"Value="+RENLEZA.GeneralDescribe.Describe(Current)+"\r\n";
			ErrorManagement.WriteToLog(message);
			using (new betterlock(this))
				{
				BadQuality(h);
				}
			}

		protected virtual void BadQuality(DoExamine h)
			{
			T		correct;
			correct=default(T);
			try
				{
				h.depth++;
				// generate runs on the examiner's thread while the property lock is held, and the
				// cache is left untouched.
				correct=CFilter(generate(h)); // by definition, this is what it should equal right now
				}
			finally
				{
				h.depth--;
				}
			string detail;
			bool equal=CacheEquality(correct,Current,out detail);
			if (!equal)
				{
				// A defect is not repaired here. SetDirty and the UI notification are queued in
				// tofire for the examiner to run later.
				h.tofire.Add(SetDirty); // proceed to repair on schedule
				if (MainThreadNotify!=null) h.tofire.Add(MainThreadNotify);
				string indnt=new string(' ',h.depth*2);
				ErrorManagement.WriteToLog(indnt+"DEFECTIVE, correct value: "+correct+"\r\n");
				if (!string.IsNullOrEmpty(detail)) ErrorManagement.WriteToLog(indnt+detail+"\r\n");
				}
			}

		protected override bool Defective()
			{
			T	correct=CFilter(generate(DoValidate.Handle));
			string	detail;
			bool		equal=CacheEquality(correct,Current,out detail);
			if (!equal)
				{
				ErrorManagement.WriteToLog("cache entry defective: "+ToString()+"\r\n");
				ErrorManagement.WriteToLog("cached value: "+Current+"\r\n");
				ErrorManagement.WriteToLog("correct value: "+correct+"\r\n");
				if (!string.IsNullOrEmpty(detail)) ErrorManagement.WriteToLog(detail+"\r\n");
				return true;
				}
			// A clean value that is still indeterminate may hide a stale result, so it is also
			// reported as defective.
			if (Indeterminate && !dirty)
				{
				ErrorManagement.WriteToLog("cache entry is potentially indeterminate-stale: "+ToString()+"\r\n");
				return true;
				}
			return false;
			}

		public bool computeMT { get { return false; } set { } }

		/// <summary>
		/// Signals that we need to set the dirty flag, before we have any way of knowing it property is dirty.  
		/// </summary>
		public void Anticipate(T value)
			{
			WeakAction[]		wap=null;
			using (new betterlock(this))
				{
				// A spoiled calculation is already waiting to be discarded, so the earlier
				// prediction stands and this later one is dropped.
				if (beingComputed==PullState.ResetWhileCompute) return; // already knew we needed to not accept the result of the computation
				if (beingComputed==PullState.Compute) // a calculation is still running right now
					{
					beingComputed=PullState.ResetWhileCompute;
					dirty=true; // notifications saturate
					// The dirty state is checked at several points.
					// If the value is current (async already complete) and stable we will discard it and relieve dependents of their indeterminate state during Get().
					// If we have not triggered an async calculation yet we will retrigger it.
					// We may predict a new value. In that case, go ahead and fill it in
					Assign(value);
					return;
					}
				// It is never the case that beingComputed==Compute while not dirty, or NoCompute while dirty
				if (dirty) // We know we need to not trust any cached value, but, predicted values still allow optimization
					{
					// Assign returns true only when the predicted value differs from the cache, or
					// always when MonitorChanges is off. An equal prediction therefore raises no
					// notifications.
					bool dp=Assign(value); // don't alert unless the new value is different
					if (!dp) return;
					// no need to do ExtractDependents, implied dirty
					}
				// Else we are clean and can propagate.
				else
					{
					dirty=true;
					Assign(value);
					}
				// Dependents are collected under the lock but called after it, so their own locks
				// are never taken while this one is held.
				wap=accumdep();
				}
			IPullContext	ctx2=owner as IPullContext;
			// An owner that is shutting down gets no further notifications.
			if (ctx2!=null && ctx2.IsDying) return;
			foreach (WeakAction wa in wap) wa.Call();
			DispatchMainThread();
			}

		public override void SetDirtyAndClear() { Anticipate(default(T)); }
		
		/// <summary>
		/// Receive notification that one of our dependencies, a property we depended on during a previous calculation of
		/// our own value, is not dirty, so our own value doesn't need to be computed yet.  
		/// Multiple calls may arrive in either thread before we produce an output change notification ourself.
		/// The method is thread-safe, because we don't actually call the generator here.  We just force an async call, if
		/// necessary, and allow the calls to saturate until the calculation can proceed.
		/// </summary>
		public override void SetDirty()
			{
			WeakAction[]		wap=null;
			using (new betterlock(this))
				{
				// Repeated notifications saturate. Once dirty, further SetDirty calls have no
				// effect until a calculation clears the flag.
				if (dirty) return; // common case where a 2+ input register became dirty.
				// After SufficientEvidenceToVerify identical results in a row (at most 255, since
				// the counter saturates), dependents are not dirtied. Instead the value is
				// recomputed in the background, and dependents are told only if it really changed.
				if (stayedsame>=MarkDirty.SufficientEvidenceToVerify)
					{
					// Use the cached Current value, attempting to stall garbage collection during the interval.
					IPullContext	ctx3=owner as IPullContext;
					if (ctx3!=null && ctx3.IsDying) return;
					if (beingComputed==PullState.Compute)
						dirty=true; // A conflicting calculation is already under way.  Indeterminate discard rule is already in effect.
					else if (beingComputed==PullState.ResetWhileCompute)
						dirty=true;
					else
						{ beingComputed=PullState.Compute;
						TrackedJob.RunAsync(FinishCalc); // start calculation, don't wait for it!
						}
					return;
					}
				// Else reaction of a dependent when not using MonitorChanges:
				dirty=true;
				wap=accumdep();
				}
			IPullContext	ctx2=owner as IPullContext;
			if (ctx2!=null && ctx2.IsDying) return;
			foreach (WeakAction wa in wap) wa.Call();
			DispatchMainThread();
			}


		/// <summary>
		/// The four states below divide dirty and beingComputed: DirtyState means dirty and idle,
		/// Stable means clean and idle, Computing means clean and running, and Spoiled means the
		/// running result will be rejected.
		/// </summary>
		public bool DirtyState { get {
				return dirty // no Sequence Activity Issues
					&& beingComputed==PullState.NoCompute; } // no Write-While-Read Issues & no sequence issues
			}
		public bool Stable { get {
				return !dirty // Needs evaluation
					&& beingComputed==PullState.NoCompute; } // Async running, but telling it to stop and retry...
			}
		public bool Computing { get {
				return !dirty // no Sequence Activity Issues
					&& beingComputed==PullState.Compute; } // no Write-While-Read Issues & no sequence issues
			}
		public bool Spoiled { get {
				return beingComputed==PullState.ResetWhileCompute
					|| (dirty && beingComputed==PullState.Compute); } // no sequence issues
			}
		
		public bool NeedsCleaning { get {
				return Indeterminate && Stable;
				} }
		/// <summary>
		/// Only call when NeedsCleaning is true.
		/// Re-start the calculation on a MT thread. When the calculation finishes, dependents will also be cleaned.
		/// </summary>
		public void CleanCalc() { TrackedJob.RunAsync(_CleanCalc); }
		private void _CleanCalc()
			{
			SyncEvalHandle	seh=new SyncEvalHandle(MarkDirty.DoNothing);
			Get(seh);
			}

		/// <summary>
		/// This is the pull method. It copmpares the current variable value with the cached variable value, and if
		/// the two are different, recomputes the variable, stores the new value in the cache, and proceeds with
		/// a normal dirtying of this field's dependents.
		/// </summary>
		/// <returns></returns>
		/// <summary>
		/// Reads the value without subscribing a dependent.
		/// </summary>
		public T Get() { return Get(null); }

		public T Get(IMarkDirty env)
			{
			IPullContext	ctx=owner as IPullContext;
			if (ctx!=null && ctx.IsDying) return Current;
			if (env!=null) // debug flow control
				{
				if (env is DoValidate) // revalidate
					Validate();
				else { DoExamine de=env as DoExamine; if (de!=null) Examine(de); }
				}
			bool	asyncenv=false;
			if (env!=null)
				asyncenv=env.Async; // when multiple threads attenpt access, this can be wrong and let an async call process return for an indeterminate
			// if multiple threads access, it's NOT OK to reply indeterminate...
			bool	mainthread=TrackedJob.IsInMainThread();
			// On the main thread a dirty value is normally computed in the background and the
			// stale value returned. Only when the main thread is allowed to wait, or with
			// ForceWait, does the caller block for the synchronous computation.
			if (mainthread)
				{
				asyncenv=true;
				if (ActionWithAttributes.IsAlwaysAsyncMT(MainThreadNotify))
					{ // Some people assume that the main thread will be 'fast', but here's one where nobody cares.
					} // more heavy weight methods
				else
				if (MTWaits.MainThreadWillWait || env is ForceWait) asyncenv=false; // but ForceWait demands it.
					else NoNotify(env); // here's where we say, don't await our value.
				}
			else if (env is PullProbe) asyncenv=true; // probes ignore the 'dirty' state, get the asap garbage out
			bool	neededsc=false;
			using (new betterlock(this)) // quickly determine whether we need to do background processing.
				{
				// For the (very common) stable case, just return the current value to the caller.
				if (Stable) // Typical case
					{
					if (env==null) return Current;
					// A SyncEvalHandle on a stable but indeterminate value forces recomputation
					// through CorrectCalc, so the indeterminate state gets cleared.
					if (env is SyncEvalHandle && Indeterminate)
						{ neededsc=true; // The purpose of the SyncEvalHandle using Get() is to clear the indeterminate state.
						dirty=true;
						}
					else
						{
						AddDependent(env);
						if (Indeterminate) env.Indeterminate=true;
						return Current;
						}
					}

				// The running result will be thrown away, so the caller gets the old value marked
				// indeterminate and is subscribed for the coming change.
				if (beingComputed==PullState.ResetWhileCompute) // a calculation is currently running,
					{ // but we no longer accept its result.
					if (env==null) return Current;
					AddDependent(env);
					env.Indeterminate=true;
					return Current;
					}

				if (asyncenv) // but optimized for the common case above
					{
					AddDependent(env);
					// Only the first async reader starts a calculation. Later readers see Compute
					// and get the cached value marked indeterminate.
					if (DirtyState)
						{
						// dirty is cleared before starting so that any SetDirty arriving
						// mid-computation sets it again, and _FinishCalc can detect the result as
						// wasted.
						dirty=false;	// NDEBUG
						beingComputed=PullState.Compute; // We don't want our own env environment!
						int	lag=AllPullProperties.GetLagRating(generate.Method);
						Action	waf=FinishCalc;
						if (neededsc) waf=CorrectCalc;
						if (lag==0) TrackedJob.RunAsync(waf);
						else TrackedJob.RunAsync(waf,lag);
						}
					if (env!=null) env.Indeterminate=true;
					return Current;
					}
				// Else the value is stable and synchronous, we will return it. 
				// Otherwise, we actually have to compute it right away...
				if (DirtyState)
					{
					dirty=false;	// NDEBUG
					beingComputed=PullState.Compute;// we sort of ignorning env; so might as well be this way
					// The synchronous path leaves the lock and computes on the calling thread
					// through _FinishCalc.
					demandsync=true; // able to improve this if the async step hasn't started, and thus we may discard the aync transaction and proceed synchronously
					} 
				else // otherwise it is stable and we are necessarily receiving an asynchronous request
					{
					// Reached only when a calculation is already running. The caller gets the old
					// value, marked indeterminate unless MonitorChanges tracks the change instead.
					if (MonitorChanges)
						{
						DependableField.AddDep(env,whenchanged);
						}
					else
						{
						AddDependent(env);
						if (env!=null) env.Indeterminate=true;
						}
					return Current;
					}
				}
			// Dropped through the lock if dirty so we have to do actual processing
			return _FinishCalc(env);
			}
		
		public void FinishCalc()
			{
			_FinishCalc(null);
			}
		public void CorrectCalc() // ISYNC since nobody is expected to hold a return value
			{
			SyncEvalHandle	seh=new SyncEvalHandle(MarkDirty.DoNothing);
			_FinishCalc(seh);
			}


		private T _FinishCalc(IMarkDirty env)
			{
			if (generate==null)
				{
				System.Diagnostics.Debugger.Break();
				ErrorManagement.ReportStackTrace("The 'generate' method has not been defined for a pull property.");
				if (env!=null) env.Indeterminate=true;
				return default(T);
				}
			// _FinishCalc requires a computation to have been claimed first: Get, SetDirty and
			// CleanCalc all set beingComputed to Compute under the lock before scheduling it.
			if (beingComputed==PullState.NoCompute) throw new Exception("_FinishCalc cannot be called in a NoCompute condition.");
			// The final result of any computation is surely determinate.
			Indeterminate=false;
			T	pv=default(T);
			try
				{
				// Under ResetWhileCompute the generator is skipped and pv stays default(T). The
				// assignment below is also skipped, so the cached value is returned.
				if (beingComputed==PullState.ResetWhileCompute) {}
				else if (env is SyncEvalHandle)
					{ // Trackable indeterm!
					// Attending to the infection flag then, discharges it permanently.
					SyncEvalHandle	sdh=new SyncEvalHandle(SetDirty);
					pv=generate(sdh);
					if (sdh.Indeterminate) Indeterminate=true;
					}
				else
					{
					pv=generate(this);
					}
				// End of calculation. setup the variable state.
				}
			catch (CommonExtensions.CircularityException ex)
				{
				ex.AddCall(ToString());
				throw;
				}
			catch (Exception)
				{
				// A generator that threw leaves the property idle, so a change of its inputs computes it again.
				using (new betterlock(this)) beingComputed=PullState.NoCompute;
				throw;
				}
			// Notifications, if any, are issued out here, after all the dependent activity lists are manipulated:
			WeakAction[]	wap=new WeakAction[0];
			WeakAction[]	wapwhenchanged=new WeakAction[0];
			bool			wantuncleanhint=false;
			bool			wodsynh=false;
			using (new betterlock(this)) // we do not want stray calls to SetDirty() interleaved with critical sequences of statements
				{
				// Only a calculation that was not spoiled may store its result. Under
				// ResetWhileCompute the value Anticipate already assigned is kept and the
				// generated value is discarded.
				if (beingComputed==PullState.Compute)
					wodsynh=Assign(pv); // fixes isdirty, whether this was updated while we were computing the value, whether it's new.
				pv=Current;
				if (dirty) Indeterminate=false; // this was here to match the one done (NoCompute)
				beingComputed=PullState.NoCompute;
				// Dirty here means an input changed while generate was running, so the result is
				// already stale. Dependents are told again and the generator's lag rating is
				// raised so later async runs are scheduled with a delay.
				if (dirty)
					{
					AllPullProperties.Wasted(demandsync); // we might learn, and take action later.
					AllPullProperties.IncreaseLagRating(generate.Method);
					if (env!=null) env.Indeterminate=true;
					AddDependent(env);
					wap=accumdep();
					wapwhenchanged=DependableField.suck(whenchanged).ToArray();
					}
				else
					{
					wantuncleanhint=true;
					if (env!=null && Indeterminate) env.Indeterminate=true;
					wap=accumdep();
					// Change listeners are only called when the last Assign saw a different value;
					// stayedsame above zero means the value repeated.
					if (stayedsame==0) wapwhenchanged=DependableField.suck(whenchanged);
					AddDependent(env);
					}
				}
			// These calls run outside the lock so that dependents re-entering this property cannot
			// deadlock or interleave with the state changes above.
			demandsync=false;
			if (wantuncleanhint) OnClean(wodsynh);
			foreach (WeakAction wa in wap) wa.Call(); // outside of the lock statement
			foreach (WeakAction wa in wapwhenchanged) wa.Call();
			DispatchMainThread();
			return pv;
			}

		public override string ToString()
			{
			string s=null;
			if (generate==null) s="Pull-Property without a defined generator";
			else s="Pull-Property with generator "+generate.Method.Name;
			if (owner!=null) s+=", a property of "+owner.ToString();
			return s;
			}
		}

	/// <summary>
	/// This class requires that the type of the pull property be extended with a default constructor.
	/// Thus, the calculated value is not ever null.
	/// </summary>
	/// <typeparam name="T"></typeparam>
	public class PullDefaultProperty<T>
		: PullProperty<T>
		where T : new()
		{
		public PullDefaultProperty() : base() {}
		public override T CFilter(T orig) { if (orig!=null) return orig; else return new T(); }
		}

	public class PullAlwaysProperty<T> : PullProperty<T>
		{
		Func<T> defaultor;
		public PullAlwaysProperty(Func<T> defmk)
			{ defaultor=defmk; }
		public override T CFilter(T orig)
			{ if (orig==null) return defaultor(); else return orig; }
		}

	/// <summary>
	/// Pass the WEAKREF buck on to the Pull Property above,
	/// but allow SetDirty to take place
	/// </summary>
	/// <typeparam name="T"></typeparam>
	public class PullWeakRef<T> : IMarkDirty
		where T : class
		{ PullProperty<WeakReference<T>>	pull_ref=new PullProperty<WeakReference<T>>();
		public Func<IMarkDirty,T> generate { get; set; }
		WeakReference<T> Gen(IMarkDirty m)
			{
			T		r=generate==null ? null : generate(m);
			return new WeakReference<T>(r);
			}
		public PullWeakRef()
			{
			pull_ref.generate=Gen;
			}
		public  Action MainThreadNotify		{ get { return pull_ref.MainThreadNotify; } set { pull_ref.MainThreadNotify=value; } }
		public bool Async { get { return pull_ref.Async; } }
		public bool Indeterminate { get { return pull_ref.Indeterminate; } set { pull_ref.Indeterminate=value; } }
		public T Get(IMarkDirty m)
			{
			WeakReference<T>	wr=pull_ref.Get(m);
			// The inner property starts with a null cache, so until Gen has run once there is no
			// WeakReference object to unwrap.
			if (wr==null) return null; // happens before Gen is called enough for there to be a WeakRef object
			T		ans=default(T);
			// The target may already have been collected. The result is then null until the next
			// recomputation.
			if (!wr.TryGetTarget(out ans)) ans=null;
			return ans;
			}
		public void SetDirty() { pull_ref.SetDirty(); }
		public void Validate() { pull_ref.Validate(); }
		public void SetDirtyAndClear() { pull_ref.SetDirtyAndClear(); }
		public object owner { get; set; }
		public override string ToString()
			{
			string	s="PullWeakRef<"+typeof(T).Name+"> with generator "+(generate==null ? "UNKNOWN" : generate.Method.Name);
			if (owner!=null) s+=", a field in "+owner.ToString();
			return s;
			}
		}

	/// <summary>
	/// A pull property specialized to store a read-only list of T (array) objects.
	/// </summary>
	/// <typeparam name="T"></typeparam>
	public class PullListProperty<T>
		: PullProperty<IEnumerable<T>>
		{
		public PullListProperty() : base() {}
		public override IEnumerable<T> CFilter(IEnumerable<T> k)
			{
			if (k==null) return new T[]{};
			return k;
			}
		protected override bool CacheEquality(IEnumerable<T> a, IEnumerable<T> b, out string detail)
			{
			return ListComparer<T>.Same(a,b,out detail);
			}
		}

	public class SimpleListOf<T> : List<T>, IUpdateable<T>
		{
		public bool TransferFrom(IEnumerable<T> source)
			{
			Clear();
			if (source!=null)
				{
				AddRange(source);
				}
			return true;
			}
		}

	public static class PresentationCollection
		// Client sets CreateCollection to appropriate constructor
		// for the library & application specific list.
		{ static Type generictypelist=typeof(SimpleListOf<>);
		public static object CreateCollection(Type T)
			{
			// When no factory is registered, the default fallback to SimpleListOf<T> stops in the
			// debugger to flag the missing factory.
			if (MarkDirty.CreateCollection==null)
				{
				ErrorManagement.LogToDebugger(0,"WARNING","Using a default 'CreateCollection' collection generator that should be replaced with a more robust definition.");
				System.Diagnostics.Debugger.Break();
				Type	t=generictypelist.MakeGenericType(T);
				return Activator.CreateInstance(t);
				}
			return MarkDirty.CreateCollection(T);
			}
		}

	public class PullCollection<T>
		: PullProperty<IList<T>>
		{
		readonly IUpdateable<T>		myui;
		// caching can't work right until all consumers use the save consensus/common virtual pointer to the collection!
		public IList<T> rawcollection { get { return myui; } }
		public IList<T> collection
			{ get {
				// Reading through base.Get refreshes myui in place. The same list instance is
				// always returned, so bound views keep a single collection.
				IList<T>	ans=base.Get(null);
				return ans!=null ? ans : myui;
				} }
		public new IList<T>		Current { get { return myui; } }
		public PullListProperty<T>	pull_datalist=new PullListProperty<T>();
		public Action<IUpdateable<T>,IEnumerable<T>>	TransferFunc=BaseTransfer;
		public PullCollection() : base()
			{
			Object	o=PresentationCollection.CreateCollection(typeof(T));
			IUpdateable<T>	ut=o as IUpdateable<T>;
			if (ut==null)
				throw new Exception("PresentationCollection.CreateCollection could not produce an IUpdateable with item type "+typeof(T));
			myui=ut;
			base.generate=ComputeMe;
			}
		public List<T> Get(IMarkDirty m) // this type can be pinned as List<int>::Get
			{
			IEnumerable<T>	pa=pull_datalist.Get(m);
			return pa.ToList();
			}
		static void BaseTransfer(IUpdateable<T> target,IEnumerable<T> src)
			{
			if (target!=null) target.TransferFrom(src);
			}
		IList<T> ComputeMe(IMarkDirty m)
			{
			IEnumerable<T> nuenum=pull_datalist.Get(m);
			// The presentation list is refilled in place rather than replaced, so its identity
			// stays the same for consumers.
			myui.TransferFrom(nuenum);
			return myui;
			}
		public new Action	MainThreadNotify
			{ get { return base.MainThreadNotify; } set { base.MainThreadNotify=pull_datalist.MainThreadNotify=value; } }
		public new Func<IMarkDirty,IEnumerable<T>>	generate
			{ get { return pull_datalist.generate; } set { pull_datalist.generate=value; } }
		public new object	owner
			{ get { return pull_datalist.owner; } set { pull_datalist.owner=value; } }
		public override string ToString()
			{
			return "PullCollection/"+pull_datalist.ToString();
			}
		public new void	Validate() { pull_datalist.Validate(); }
		public new bool Indeterminate { get { return pull_datalist.Indeterminate; } set { pull_datalist.Indeterminate=value; } }
		/// <summary>
		/// Both the list source and the wrapper are dirtied, so the next read regenerates the data
		/// and transfers it into myui.
		/// </summary>
		public override void SetDirty()
			{
			pull_datalist.SetDirty();
			base.SetDirty();
			}
		public override void Access(IMarkDirty m)
			{
			pull_datalist.Access(m);
			// we don't care about the result -- only about decisions.
			}
		public override bool Async { get { return pull_datalist.Async; } }
		public override void SetDirtyAndClear()
			{
			pull_datalist.SetDirtyAndClear();
			}
		}

	public class PullLazyProperty<T>
		: PullProperty<T>
		{ public override bool Async { get { return true; } }
		public PullLazyProperty() : base() {}
		}

	/// <summary>
	/// This variable allows you to put an action into the unknown state with lazy computation,
	/// but does nothing on a change request.
	/// </summary>
	public class QuickMarkDirty : IMarkDirty, IMarkDirtyPassThru
		{
		public Action PassThru { get; private set; }
		public QuickMarkDirty(Action ai) { PassThru=ai; }
		public void SetDirty() { PassThru(); }
		public void Validate() {}
		public void SetDirtyAndClear() { PassThru(); }
		public bool Async { get; set; }
		public bool Indeterminate { get; set; }
		/// <summary>
		/// After Disable, dirty notifications are swallowed without changing what callers see.
		/// </summary>
		public void Disable() { PassThru=DoNuth; }
		static void DoNuth() {}
		}

	public class PullProbe : IMarkDirty
		{ public bool Indeterminate { get; set; }
		public bool Async { get { return true; } }
		public void SetDirtyAndClear() {}
		public void SetDirty() {}
		public void Validate() {}
		}

	public class NoSuchPullPropertyException : Exception
		{
		public NoSuchPullPropertyException() : base("No such pull property") {}
		public NoSuchPullPropertyException(string n) : base("No such pull property: "+(n??"<null>")) {}
		}

	public class example_source : PropertyNotifier,IPullPropertySource
		{ PullField<double> pullf_height = new PullField<double>();
		public double	Height { get { return pullf_height.Get(null); } set { pullf_height.Set(value); } }
		void CheckHeight() { _Raise("Height"); }
	
		/// <summary>
		/// Reading through Get(m) registers this computation as a dependent of the height field.
		/// </summary>
		double	compute_heightinmeters(IMarkDirty m) { return pullf_height.Get(m)/3.12; }
		internal PullProperty<double>		pull_heightinmeters = new PullProperty<double>();
		public double	HeightInMeters { get { return pull_heightinmeters.Get(null); } }
		void CheckHeightInMeters() { _Raise("HeightInMeters"); }
	
		PullCollection<string>				pull_aliases=new PullCollection<string>();
		IList<string>	compute_aliases(IMarkDirty m) { return new List<string>(); }
		public IList<string>	Aliases { get { return pull_aliases.collection; } }
		void CheckAliases() { _Raise("Aliases"); }

		void Pulls()
			{
			pullf_height.MainThreadNotify=CheckHeight;
			pull_aliases.generate=compute_aliases;
			pull_aliases.MainThreadNotify=CheckAliases;
			pull_heightinmeters.generate=compute_heightinmeters;
			pull_heightinmeters.MainThreadNotify=CheckHeightInMeters;
			}
		public example_source() { Pulls(); }
		public example_source(double h1) { Pulls(); pullf_height.Set(h1); }
		public object Pull(IMarkDirty m,string name)
			{ switch(name) {
			case "Height": return pullf_height.Get(m);
			// Unknown names return the exception object rather than throwing it.
			default: return new NoSuchPullPropertyException(name);
				} }
		}

	public class DDTest
		{
		PullProperty<string>		pull_a=new PullProperty<string>();
		PullProperty<string>		pull_b=new PullProperty<string>();
		public DDTest()
			{
			pull_a.generate=compute_a;
			pull_a.MainThreadNotify=CheckA;
			pull_b.generate=compute_b;
			pull_b.MainThreadNotify=CheckB;
			}
		string compute_a(IMarkDirty m)
			{
			System.Threading.Thread.Sleep(2000);
			return pull_b.Get(m)??"XYZ";
			}
		void CheckA() { }
		public string A { get { return pull_a.Get(null); } }

		string compute_b(IMarkDirty m)
			{
			System.Threading.Thread.Sleep(3000);
			return pull_a.Get(m)??"ABC";
			}
		void CheckB() { }
		public string B { get { return pull_b.Get(null); } }
		}

	public class FastActing : ActionWithAttributes
		{
		public FastActing(Action ai) : base(ai) { fast=true; }
		public void DoFast() { a(); }
		}

	public class FastNotify : ActionWithAttributes
		{
		public FastNotify(Action ai) : base(ai) { fast=true; neverMTsynchronous=true; }
		public void DoFast() { a(); }
		}

	public class ActionWithAttributes
		{
		protected Action	a;
		public bool			fast;
		public bool			neverMTsynchronous;
		public ActionWithAttributes(Action ai)
			{ a=ai; }
		public void Do() { a(); }

		internal static bool IsFastActing(Action a)
			{
			ActionWithAttributes	was=a.Target as ActionWithAttributes;
			if (was==null) return false;
			return was.fast;
			}
		internal static bool IsAlwaysAsyncMT(Action a)
			{
			if (a==null) return false;
			ActionWithAttributes	was=a.Target as ActionWithAttributes;
			if (was==null) return false;
			return was.neverMTsynchronous;
			}
		public override bool Equals(object obj)
			{
			if (this==obj) return true;
			// Equality requires identical flags and an equal wrapped action, matching GetHashCode
			// below.
			if (this==null) return false;
			ActionWithAttributes	oth=obj as ActionWithAttributes;
			if (oth==null) return false;
			if (fast!=oth.fast) return false;
			if (neverMTsynchronous!=oth.neverMTsynchronous) return false;
			return CompareActions.Compare.Equals(a,oth.a);
			}
		public override int GetHashCode()
			{
			if (this==null) return 0;
			return fast.GetHashCode()+neverMTsynchronous.GetHashCode()+CompareActions.Compare.GetHashCode(a);
			}
		public override string ToString()
			{
			string	ans="call "+a;
			if (fast) ans+=",fast";
			if (neverMTsynchronous) ans+=",neverMTsynchronous";
			return ans;
			}
		}

	public static class IMarkDirtyExtensions
		{
		/// <summary>
		/// Marks the caller's computation as indeterminate and passes retval through, so a
		/// generator can write "return m.Indet(x);". A null m is tolerated.
		/// </summary>
		public static T Indet<T>(this IMarkDirty m,T retval)
			{ if (m!=null) m.Indeterminate=true; return retval; }
		public static T IndetDefault<T>(this IMarkDirty m)
			{ return m.Indet(default(T)); }
		public static Handle GetHandle(this IMarkDirty m)
			{ return MarkDirty.GetHandle(m); }
		}

	/// <summary>
	/// Saves and restores the values used by some applications.
	/// </summary>
	public static class CTRegistry
		{
		public static string ApplicationName { get { return ErrorManagement.ApplicationNameSpace; } }

		public static object Read(string path)
			{
			try {
				RegistryKey	k=Registry.CurrentUser;
				if (k==null) return null;
				k=k.OpenSubKey("Software");
				if (k==null) return null;
				k=k.OpenSubKey("Northwind Studio");
				if (k==null) return null;

				k=k.OpenSubKey(ApplicationName);
				if (k==null) return null;
				// An empty path returns the application's RegistryKey itself rather than a value.
				if (string.IsNullOrEmpty(path)) return k;

				// The last path segment is the value name; the earlier segments are subkeys. For
				// example, "A/B/C" reads value C from subkey A\B under the application key.
				string[]	p=path.Split('/');
				if (p.Length<1) return k;
				for (int i=0;i<p.Length-1;i++)
					{
					k=k.OpenSubKey(p[i]);
					if (k==null) return null;
					}
				return k.GetValue(p[p.Length-1]);
				}
			catch
				{ return null; }
			}

		public static bool Write(string path,object value)
			{
			if (string.IsNullOrEmpty(path)) return false;
			string[]	p=path.Split('/');
			if (p.Length<1) return false;

			try {
				RegistryKey	k=Registry.CurrentUser.CreateSubKey("Software")
					.CreateSubKey("Northwind Studio")
					.CreateSubKey(ApplicationName);
				if (k==null) return false;
				for (int i=0;i<p.Length-1;i++)
					{
					// Missing intermediate keys are created, so a write succeeds on first use.
					k=k.CreateSubKey(p[i]);
					if (k==null) return false;
					}
				k.SetValue(p[p.Length-1],value);
				return true;
				}
			catch
				{ return false; }
			}
		}

	public class vProp : PropertyNotifier
		{ private	Repository.Value	ob;
		public vProp(Repository.Value obi) { ob=obi; }
		public object	v
			{ get
				{
				// Each read subscribes Inval again, so a change notification raises
				// PropertyChanged for "v".
				ob.notifs.Add(Inval);
				return ob.v;
				} }
		void Inval() { _Raise("v"); }
		}
	}
