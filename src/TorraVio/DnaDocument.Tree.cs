using BriveRex;
using CT;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TorraVio
{
	public partial class DnaDocument
	{
		/// <summary>A handle for callers that cannot wait: bindings are fetched at once and errors handed to OnError.</summary>
		public class WebServerHandle : Handle
		{
			public Action<Exception> OnError = e => { };
		}

		/// <summary>Sort keys (and node paths) for a list of wraps and everything below them.</summary>
		public static void AssignSort(List<Wrap> wlist)
		{
			AssignSortKeys(null, wlist);
		}

		/// <summary>Flattens the pass-through levels but keeps lists and context changes as branches (no super-flattening).</summary>
		public static List<Wrap> PartialFlatten(List<Wrap> wr, bool rootismain = false)
		{
			return Flatten(wr, rootismain, null);
		}

		/// <summary>The visual model of a wrap tree: a ListSpec for each list, an InputSpec for the rest, with their children.</summary>
		public static List<IVisualElement> ArrangeAsTree(IEnumerable<Wrap> wr, dnaHelper helper = null, Func<int> numberer = null)
		{
			if (wr == null) return null;
			if (numberer == null)
			{
				int i = 0;
				numberer = () => i++;
			}
			var ret = new List<IVisualElement>();
			foreach (var w in wr)
			{
				if (w.ElemType == "struct" && w.IsList)
				{
					var ls = new ListSpec(w, numberer, helper);
					if (!ls.Usable) continue;
					ls.Children = ArrangeAsTree(w.FilteredChildren, helper, numberer);
					ret.Add(ls);
					continue;
				}
				var ins = new InputSpec(w, numberer, helper, (l, h) => ArrangeAsTree(l, h, numberer));
				if (ins.FieldType != null) ret.Add(ins);
			}
			return ret;
		}

		/// <summary>
		/// Makes the markers of the activation's path and script entries here, from the template
		/// for the reference type (main when it is blank), and annotates each of their results.
		/// </summary>
		public async Task GenDNA(string target, string reftype, IssuesManager.DNAIssueActivation activation)
		{
			if (activation == null) return;
			await AssureLoaded();
			var start = string.IsNullOrEmpty(reftype) ? Main : PathStarts?.FirstOrDefault(ps => ps.TemplateFor == reftype) ?? Main;
			foreach (var k in activation.Where(a => a.Key is string).ToList())
			{
				var key = (string)k.Key;
				var script = key.StartsWith("@") ? key.Substring(1) : "<s0>" + key + "</s0> GetV(s0)";
				foreach (var res in k.Value)
				{
					var mrk = Serialize(QuickDNA(script, start));
					if (!mrk.Any()) continue;
					MarkLeafSource(mrk, res.ActivatorString);
					res.Annotate<Markers>(mrk);
				}
			}
		}

		/// <summary>
		/// GetInputs step by step: BeginTaskAsync starts the work and gives its first progress
		/// message, Continue the next, null when done; then Result holds the inputs, or Fatal the error.
		/// </summary>
		public class InputGetter
		{
			readonly string scripts;
			readonly ITran startType;
			readonly DnaDocument doc;
			public int maxtimeseconds = InputDeps.standardLimitSeconds;
			public List<Wrap> Result;
			public Exception Fatal;
			readonly ConcurrentQueue<string> said = new ConcurrentQueue<string>();
			readonly SemaphoreSlim news = new SemaphoreSlim(0);
			Task work;

			public InputGetter(string outputscripts, ITran startfromType, DnaDocument loadeddna)
			{
				scripts = outputscripts;
				startType = startfromType;
				doc = loadeddna;
			}

			void Say(string s, bool fatal)
			{
				if (fatal && Fatal == null) Fatal = new Exception(s);
				said.Enqueue(s);
				news.Release();
			}

			public Task<string> BeginTaskAsync()
			{
				work = Task.Run(() =>
				{
					try
					{
						var r = GetInputs(scripts, startType, doc, Say, true, false, false, maxtimeseconds);
						if (Fatal == null) Result = r;
					}
					catch (Exception ex) { Fatal = ex; }
					news.Release();
				});
				return Continue();
			}

			public async Task<string> Continue()
			{
				if (work == null) return null;
				while (true)
				{
					string s;
					if (said.TryDequeue(out s)) return s;
					if (work.IsCompleted) return null;
					await Task.WhenAny(news.WaitAsync(), work); // the last release can come before the work counts as done
				}
			}
		}
	}
}
