using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Xml.Linq;
using CT;

namespace BriveRex
{
	/// <summary>
	/// The text an input control edits (Value), kept against the stored value at the control's
	/// Input.DataPath (with Input.Displacement in front) in its data context (CommittedValue).
	/// While IsolateValue is set, changes in the data do not overwrite a typed value. Commit writes
	/// the value back and then runs the control's InputScript with the new and old values. A path
	/// starting with '@' is a script that is shown and never written.
	/// </summary>
	public class RawDataBinding : PropertyNotifier
	{
		readonly IDataBound owner;
		string value;
		bool isolate;

		/// <summary>
		/// The stored paths the value was read from (as "serial/path").
		/// </summary>
		public List<string> physm = new List<string>();

		/// <summary>
		/// The stored value, as text.
		/// </summary>
		public PullProperty<string> pullf_committed = new PullProperty<string>();

		public RawDataBinding(IDataBound owner)
		{
			this.owner = owner;
			pullf_committed.generate = compute_committed;
			pullf_committed.MainThreadNotify = CheckCommitted;
			pullf_committed.owner = owner;
			TrackedJob.SchedBackground(RefreshValue);
		}

		string compute_committed(IMarkDirty m)
		{
			var ctx = owner.AnyThreadContext(m);
			var path = owner.FullDataPath(m);
			if (ctx == null || string.IsNullOrEmpty(path)) { physm = new List<string>(); return null; }
			var th = new MultiTraceHandle(MarkDirty.GetHandle(m));
			object got;
			if (path.StartsWith("@")) got = ctx.ExecuteScriptAsync(new ComplexCaller { control = owner, Identity = "Input script path " + path }, th, path.Substring(1));
			else if (Input.GetLocal(owner as UIElement)) got = ctx.GetValueOf(th, path);
			else got = ctx.GetMainValueOf(th, path);
			if (!path.StartsWith("@")) physm = th.traced.ToList();
			var ex = got as Exception;
			if (ex != null) { owner.SetFailures(new List<Exception> { ex }); return null; }
			owner.ClearFailures();
			if (got == null) return null;
			return Policy.Cast.ToString(got);
		}

		void CheckCommitted()
		{
			_Raise("CommittedValue");
			if (!isolate) RefreshValue();
		}

		/// <summary>
		/// The value being edited; bound two-way to the control's text.
		/// </summary>
		public string Value
		{
			get { return value; }
			set { if (string.Equals(this.value, value)) return; this.value = value; _Raise("Value"); }
		}

		/// <summary>
		/// Set while the user types, so stored changes wait until the edit is committed or dropped.
		/// </summary>
		public bool IsolateValue
		{
			get { return isolate; }
			set { if (isolate == value) return; isolate = value; if (!isolate) TrackedJob.SchedBackground(RefreshValue); }
		}

		/// <summary>
		/// Reads the stored value into Value, dropping any edit; if it is not known yet, this runs
		/// again when it is.
		/// </summary>
		public void RefreshValue()
		{
			var h = new Handle(Requery, Requery);
			var v = pullf_committed.Get(h);
			if (h.Indeterminate) return;
			Value = v;
		}

		void Requery()
		{
			TrackedJob.SchedBackground(RefreshValue);
		}

		/// <summary>
		/// Tells the control the value again, so it reformats its text.
		/// </summary>
		public void RaiseV()
		{
			_Raise("Value");
		}

		/// <summary>
		/// Reading waits for the stored value; writing stores it at once.
		/// </summary>
		public string CommittedValue
		{
			get { return pullf_committed.Get(ForceWait.Handle); }
			set { Value = value; Commit(); }
		}

		/// <summary>
		/// Writes Value to the data when it differs from the stored value. A refused write is told
		/// to the user and the stored value shown again.
		/// </summary>
		public void Commit()
		{
			var ctx = owner.AnyThreadContext(null);
			var path = owner.FullDataPath(null);
			if (ctx == null || string.IsNullOrEmpty(path) || path.StartsWith("@")) return;
			var old = pullf_committed.Get(ForceWait.Handle);
			var nw = value;
			if (string.Equals(old ?? string.Empty, nw ?? string.Empty)) return;
			object ro;
			using (new MTWaits())
			{
				if (Input.GetLocal(owner as UIElement)) ro = ctx.SetValueOf(path, nw, SetFlags.Dispatch);
				else ro = ctx.SetMainValueOf(path, nw, SetFlags.Dispatch);
			}
			var ex = ro as Exception;
			if (ex != null || ro == null)
			{
				if (ex != null) ErrorManager.DoMessageNotification("Unable to set value on " + path + ": " + ex.Message);
				TrackedJob.SchedBackground(RefreshValue);
				return;
			}
			pullf_committed.SetDirty();
			var script = owner.InputScript;
			if (string.IsNullOrEmpty(script)) return;
			using (new MTWaits())
				ctx.ExecuteScript(new ComplexCaller { control = owner, Identity = "InputScript for datapath " + path }, script, nw, old);
		}

		/// <summary>
		/// Opens the presets editor for a value bound through DNA node dnode: the scoped presets
		/// stored under path (datahws2.aspx GetScopedData for the folder's target), with prewhen and
		/// when as the recommended condition columns.
		/// </summary>
		public static async Task LoadPresetInterface(CTDataProviderBase db, string dnode, Action advanced, string path, List<XElement> prewhen, List<XElement> when)
		{
			if (db == null || string.IsNullOrEmpty(path)) return;
			XElement presets = null;
			try
			{
				var wm = new CT.Net.WebManager { Url = Values.SecureWebCall("datahws2.aspx"), RetryCount = 1 };
				wm.SetParam("method", "GetScopedData");
				wm.SetParam("target", db.Target);
				wm.SetParam("company", path);
				presets = await wm.FetchXmlTaskAsync();
			}
			catch (Exception ex)
			{
				Message.Show("Presets for " + path + " are not available: " + ex.Message);
				return;
			}
			if (presets == null)
			{
				Message.Show("Presets for " + path + " are not available.");
				return;
			}
			var recommend = new List<XElement>();
			if (prewhen != null) recommend.AddRange(prewhen);
			if (when != null) recommend.AddRange(when);
			SimplePresets.LaunchEditor(presets, db, advanced, null, recommend);
		}
	}
}
