/*
 * Keeps a cache of one DependencyObject's property values, one PullField per DependencyProperty,
 * so the values can be read from other threads. Values come in two ways. The static Shadow
 * callbacks route change notifications from any IDependencyShadow object to SetValue. Register
 * seeds a field from the object's current value the first time that property is asked for.
 * GetValue registers on demand and casts the cached value. Adding entries is done under a lock on
 * the dictionary instance, but PullField.Set is called outside that lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CT;
using CommonExtensions;

namespace BriveRex
{
	public class DependencyShadow : Dictionary<DependencyProperty, PullField<object>>
	{
		/// <summary>
		/// The object whose values are shadowed. When it is null, Register returns null, no
		/// notifiers are created and ShadowDataContext throws.
		/// </summary>
		DependencyObject within;
		/// <summary>
		/// Matches PropertyChangedCallback, so it can serve as a property's metadata callback, as
		/// ZData.DefProperty does. Objects that do not implement IDependencyShadow are ignored.
		/// </summary>
		public static void Shadow(DependencyObject obj, DependencyPropertyChangedEventArgs e)
		{
			var ds = obj as IDependencyShadow;
			if (ds == null) return;
			ds.general_dependencies.DepChange(obj, e);
		}
		public static void Shadow2(object obj, DependencyPropertyChangedEventArgs e)
		{
			var ds = obj as IDependencyShadow;
			if (ds == null) return;
			ds.general_dependencies.DepChange2(obj, e);
		}
		public void DepChange2(object obj, DependencyPropertyChangedEventArgs e)
		{
			this.DepChange(obj as DependencyObject, e);
		}
		/// <summary>
		/// Creates the entry if it is missing, so the first change notification for a property
		/// registers it. This differs from _RegisteredDepChange, which ignores unknown properties.
		/// </summary>
		public void DepChange(DependencyObject obj, DependencyPropertyChangedEventArgs e)
		{
			this.SetValue(e.Property, e.NewValue);
		}
		/// <summary>
		/// A regsitered variant that doesn't do anything if it isn't already listed
		/// </summary>
		/// <param name="e"></param>
		public void _RegisteredDepChange(DependencyPropertyChangedEventArgs e)
		{
			if (this == null) return;
			var dp = e.Property;
			if (dp == FrameworkElement.DataContextProperty) return;
			// Skips properties whose metadata callback is Shadow, since those changes already
			// arrive through DepChange. The delegates compare equal because both wrap the same
			// static method.
			if (dp.DefaultMetadata.PropertyChangedCallback == new PropertyChangedCallback(Shadow)) return;
			PullField<object> pf = null;
			lock (this)
			{
				// Unregistered properties are dropped here. Only the lookup is locked, not the Set
				// below.
				if (!this.TryGetValue(dp, out pf)) return;
			}
			pf.Set(e.NewValue);
		}
		public void SetValue(DependencyProperty p, object v)
		{
			PullField<object> pf = null;
			lock (this)
			{
				if (!this.TryGetValue(p, out pf))
				{
					// The notifier raises PropertyChanged with the property name when the owner
					// implements IRaisePropertyChanged, and is null otherwise.
					this[p] = pf = new PullField<object>();
					pf.MainThreadNotify = CreateMainThreadNotifier(p.Name);
				}
			}
			pf.Set(v);
		}
		public PullField<object> Register(DependencyProperty dp)
		{
			// A null result makes GetValue return default(T).
			if (within == null || within.Dispatcher == null) return null;
			PullField<object> pf = null;
			lock (this)
			{
				// An existing field is returned as it is, so the initial value is loaded only once
				// per property.
				if (this.TryGetValue(dp, out pf)) return pf;
				this[dp] = pf = new PullField<object>();
				pf.MainThreadNotify = CreateMainThreadNotifier(dp.Name);
			}
			// Reading the DependencyObject needs its own thread. From any other thread the read is
			// reported and sent to the dispatcher with a 60-second span.
			if (TrackedJob.IsInMainThread())
			{
				var loadv = within.GetValue(dp);
				pf.Set(loadv);
			}
			else
			{
				ErrorManagement.ReportStackTrace("Attempted initial value transfer from pool thread, for shadowed DependencyProperty " + dp);
				within.Dispatcher.ImmediateSend(TimeSpan.FromSeconds(60), new Func<DependencyProperty, object>(d => { var v = within.GetValue(d); pf.Set(v); return v; }), dp);
			}

			return pf;
		}
		public T GetValue<T>(IMarkDirty m, DependencyProperty dp)
		{
			var pf = Register(dp);
			if (pf == null) return default(T);
			var o = pf.Get(m);
			// A null value and a value of another type both give default(T). For example, a cached
			// string read as GetValue<int> returns 0.
			if (o == null) return default(T);
			if (typeof(T).IsAssignableFrom(o.GetType()))
				return (T)o;
			return default(T);
		}
		public DependencyShadow(DependencyObject ob)
		{
			this.within = ob;
		}
		private Action CreateMainThreadNotifier(string pname)
		{
			if (within == null) return null;
			var rpc = within as IRaisePropertyChanged;
			if (rpc == null) return null;
			return new OneArgAction<string>(rpc.RaisePropertyChanged, pname).Call;
		}
		/// <summary>
		/// DataContext changes come through the DataContextChanged event rather than a property
		/// callback. Removing the handler before adding it keeps a single subscription when this is
		/// called again. The hookup runs on the element's dispatcher thread.
		/// </summary>
		public void ShadowDataContext()
		{
			if (within == null) throw new Exception("Cannot shadow the datacontext of a null DependencyObject");
			var fe = within as FrameworkElement;
			if (fe == null)
			{
				var fce = within as FrameworkContentElement;
				if (fce == null)
					throw new Exception("Cannot shadow the datacontext of a a type not derived from FrameworkLement or FrameworkContentElement");
				Action hookup = () =>
				{
					fce.DataContextChanged -= DepChange2;
					fce.DataContextChanged += DepChange2;
				};
				if (fce.CheckAccess())
					hookup();
				else fce.Dispatcher.Invoke(hookup);
			}
			else
			{
				var hookup = new Action(() =>
				{
					fe.DataContextChanged -= DepChange2;
					fe.DataContextChanged += DepChange2;
				});
				if (fe.CheckAccess())
					hookup();
				else fe.Dispatcher.Invoke(hookup);

				// Only a FrameworkElement gets its current DataContext loaded now. For a
				// FrameworkContentElement the entry appears on the first change.
				Register(FrameworkElement.DataContextProperty);
			}
		}
	}
	
}
