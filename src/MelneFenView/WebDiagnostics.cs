/*
 * Checks whether a fixed list of web endpoints, plus vendors read from a remote XML list, can be
 * reached, and shows the results live in a WPF window. RunTest turns each entry into a GET test,
 * adds a POST test for entries marked post, and drops duplicates. It then hands TestPlan.CarryOut
 * to TrackedJob.RunAsync while the window binds to the plan. CarryOut runs each TestItem's dotest,
 * raising change notifications before and after each test, and finally sets TestFinished, which
 * enables copying the summary. Closing the window sets Stop, which CarryOut checks between items
 * and between retries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Xml.Linq;

using CT;
using CT.Net;
using MelneFenView;
using MelneFenView.Properties;
using System.Windows.Controls;
using System.Windows;
using System.Collections.Concurrent;
using System.Windows.Data;

namespace MelneFenView
{
	public static class WebDiagnostics
	{
		public static Entry[] testlist = new Entry[]
		{
			new Entry() { Url="http://agent.sample.example/crossdomain.xml" },
			new Entry() { Url="http://trialstore.example/crossdomain.xml" },
			new Entry() { Url="http://dictionary.example/xdict.aspx", post=true },
			new Entry() { Url="https://www.bankdata.example/agentdata/agentdata.aspx", post=true },
			new Entry() { Url="https://mobile.sample.example", },
			new Entry() { Url="http://tooltips.example/ToolTipService.svc" ,post=true },
			new Entry() { Url="http://folders.example/REST.aspx",post=true }
		};
		/// <summary>
		/// If the fetch reports an error, the result is an empty list, so the run goes on with the
		/// fixed entries only. A vendor with no Name attribute gets just " credit reporting" as its
		/// description.
		/// </summary>
		public static List<Entry> GetCreditReportEntries ()
		{
			var wm = new WebManager();
			wm.Url = @"http://agent.sample.example/loan/creditvendors.xml";
			Exception ex = null;
			var xvendors = wm.FetchXml(out ex);
			if (ex != null)
				return new List<Entry>();
			return
				xvendors.Elements("vendor").Select(xvend =>
				new Entry
				{
					Description = xvend.Attributes("Name").Select(t => t.Value).FirstOrDefault() + " credit reporting",
					Url = xvend.Attributes("URL").Select(t => t.Value).FirstOrDefault(),
					post = true,
					shortfirst = true
				}
				).ToList();
		}
		public class Entry
		{
			public string Url;
			public bool post;
			public string Description;
			/// <summary>
			/// When set, CarryOut retries a failed test with the other URL form, host only or full
			/// URL.
			/// </summary>
			public bool shortfirst;
		}
		public class TestItem : PropertyNotifier
		{
			public Entry From {get;set;}
			public bool post {get;set;}
			public string Type {get { return post?"POST":"GET"; }}
			public bool testing {get;set;}
			/// <summary>
			/// Stays null until a test completes; Status turns it into text.
			/// </summary>
			public bool? passed {get;set;}
			public string URL {get{return From.Url;}}
			/// <summary>
			/// Keeps only the scheme, the host and any non-default port, dropping path and query.
			/// The Uri constructor throws on a relative URL.
			/// </summary>
			public static string HostPart (string url)
			{
				return new Uri(url, UriKind.Absolute).GetComponents(UriComponents.SchemeAndServer, UriFormat.UriEscaped);
			}
			public string HOST {get{return HostPart(From.Url);}}
			public string Description {get{return From.Description;}}
			/// <summary>
			/// Returns null before testing, so the column stays blank, and "Testing..." while no
			/// result has been stored.
			/// </summary>
			public string Status { get {
				if(!testing)
					return null;
				if(passed==null)
					return "Testing...";
				return passed.Value?"Passed":"FAILED";
			} }
			public string Summary ()
			{
				var r = Status+"  " + HOST + ",  " + Type;
				if(!string.IsNullOrEmpty(Description))
					r += "  (" + From.Description+")";
				return r;
			}
			/// <summary>
			/// Two items are equal when they share the post flag and their URLs match ignoring
			/// case. GetHashCode uppercases the URL so that such pairs hash alike.
			/// </summary>
			public class MyCompare : IEqualityComparer<TestItem>
			{
				public bool Equals (TestItem x, TestItem y)
				{
					if(x==y) return true;
					if(x==null || y==null) return false;
					if(x.post!=y.post) return false;
					return string.Equals(x.URL,y.URL,StringComparison.CurrentCultureIgnoreCase);
				}

				public int GetHashCode (TestItem obj)
				{
					if(obj==null) return 0;
					return obj.post.GetHashCode()+obj.URL.ToUpper().GetHashCode();
				}
			}
			public static IEqualityComparer<TestItem> Comparer=new MyCompare();
			/// <summary>
			/// A request counts as passing unless it throws or its status starts with a number of
			/// 400 or more. For example, "200 OK" passes, "404 Not Found" fails, and a status
			/// without leading digits passes.
			/// </summary>
			public bool dotest (bool shortform)
			{
				Exception ex=null;
				var mycall = new WebManager();
				mycall.CacheLevel = System.Net.Cache.RequestCacheLevel.BypassCache;
				if(shortform)
					mycall.Url = HOST;
				else
					mycall.Url = URL;
				// POST items send the body "method=meta".
				if(post)
					mycall.AppendData("method=meta");
				var r = mycall.Fetch(out ex);
				if(ex!=null)
					return false;
				var status = new string(mycall.Status.TakeWhile(c => char.IsDigit(c)).ToArray());
				if(!status.Any())
					return true;
				if(Convert.ToInt32(status) < 400) // sort of an HTTP status code
					return true;
				return false;
			}
		}
		public class TestPlan : PropertyNotifier
		{
			public TestItem[] AllItems {get;set;}
			public bool TestFinished {get;protected set;}
			public bool Stop {get;set;}
			/// <summary>
			/// With three items, one untested, one failed and one passed, the counts read "2
			/// item(s) tested" and "1 item(s) FAILED.", because an item still at null counts as
			/// neither.
			/// </summary>
			public string Summary ()
			{
				if (AllItems == null || !AllItems.Any())
					return "0 items tested";
				else {
					var sb = new StringBuilder();
					foreach (var i in AllItems) {
						sb.AppendLine(i.Summary ());
					}
					sb.AppendLine (AllItems.Count (j => j.passed.HasValue) + " item(s) tested");
					sb.AppendLine (AllItems.Count (j => j.passed.HasValue && j.passed.Value == false) + " item(s) FAILED.");
					return sb.ToString ();
				}
			}
			public void CarryOut ()
			{
				foreach (var item in AllItems) {
					if (Stop) {
						break;
					}
					item.testing = true;
					// Raising here lets the list show "Testing..." while the request runs.
					item.raiseall ();
					if (item.From.shortfirst) {
						// POST items try the full URL first and fall back to the host; GET items
						// try the host first and fall back to the full URL.
						if (item.post) {
							item.passed = item.dotest (false);
							if (Stop) {
								break;
							}
							// GetValueOrDefault treats a null result as a failure, so the retry
							// runs.
							if (!item.passed.GetValueOrDefault ())
								item.passed = item.dotest (true);
						} else {
							item.passed = item.dotest (true);
							if (Stop) {
								break;
							}
							if (!item.passed.GetValueOrDefault ())
								item.passed = item.dotest (false);
						}
					} else
						item.passed = item.dotest (false);
					item.raiseall ();
				}
				// Also reached when Stop breaks the loop, so the copy button still becomes
				// enabled.
				TestFinished = true;
				this._Raise ("TestFinished");
            }
            
		}

		
		public static void RunTest(Window w) {
			var plan = new TestPlan();
			// A post entry yields a GET item and a POST item. Distinct then removes an item whose
			// URL equals an earlier one ignoring case and that uses the same method.
			plan.AllItems = testlist.Concat(GetCreditReportEntries()).SelectMany(t =>
				t.post
				?new TestItem[]
				{
					new TestItem{From=t,post=false},
					new TestItem{From=t,post=true}
				}
				:new TestItem[]
				{
					new TestItem{From=t,post=false} 
				}
				).Distinct(TestItem.Comparer).ToArray();
				 
			var w1 = new Window() { Width = 640, Height = 400, Title="Web Diagnostic" };
			w1.Closed += (xx, yy) => plan.Stop = true;
			w1.Owner = w;
			Grid g;
			w1.Content = g = new Grid ();
			GridView gv;
			// The 34-pixel bottom margin leaves room for the button below the list.
			var lv = new ListView() { View = gv = new GridView(), HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch, Margin = new Thickness(4,4,4,34) };
			g.Children.Add(lv);
			gv.Columns.Add(new GridViewColumn { Header="Status", DisplayMemberBinding = new Binding("Status"), Width = 100 });
			gv.Columns.Add(new GridViewColumn { Header="HOST", DisplayMemberBinding = new Binding("HOST"), Width = 220});
			gv.Columns.Add(new GridViewColumn { Header="Method", DisplayMemberBinding = new Binding("Type"), Width = 80});
			gv.Columns.Add(new GridViewColumn { Header="", DisplayMemberBinding = new Binding("Description"), Width = 180 });
			w1.DataContext = plan;
			// Binds against the plan set as the window's DataContext.
			lv.SetBinding(ItemsControl.ItemsSourceProperty, new Binding ("AllItems"));
			var cmd = new Button { Width=200, Height=28, Content = "Save To Clipboard", HorizontalAlignment=HorizontalAlignment.Center, VerticalAlignment=VerticalAlignment.Bottom, Margin = new Thickness(0,0,0,2)};
			g.Children.Add(cmd);
			// A tiny text box that carries the summary text so it can be copied to the clipboard
			// through a selection.
			var saver = new TextBox() { Width=10, Height=10, HorizontalAlignment=HorizontalAlignment.Right, VerticalAlignment=VerticalAlignment.Bottom};
			g.Children.Add(saver);
			// The button stays disabled until CarryOut raises TestFinished.
			cmd.SetBinding(UIElement.IsEnabledProperty, new Binding("TestFinished"));
			cmd.Click += (xx, yy) => {
				saver.Text = plan.Summary();
				saver.SelectAll();
				saver.Copy();
			};
			// The plan starts before the window is shown; the list picks up progress through each
			// item's change notifications.
			TrackedJob.RunAsync(plan.CarryOut);
			w1.Show();
		}
	}
}
