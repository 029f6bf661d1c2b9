using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using CT;
using CTJSON;
using Policy;
using Xunit;

namespace MelneFen.Tests
{
	public class CoreTests
	{
		static CoreTests()
		{
			// The program sets this to 007's CTUtil.CreateObservableCollection (015 App); that file isn't
			// in the build yet, so the tests stand in with a factory of SimpleListOf<T>.
			MarkDirty.CreateCollection = t => Activator.CreateInstance(typeof(SimpleListOf<>).MakeGenericType(t));
		}

		// Under NoTrackedJobImpl every thread counts as the main thread: Get(null) answers the cache and
		// computes in the background, so settled values are read through SyncEvalPull.Provide.
		internal static T Settle<T>(Func<IMarkDirty, T> pull)
		{
			return new SyncEvalPull<T>(pull).Provide(TimeSpan.FromSeconds(10));
		}

		static void InCulture(string name, Action test)
		{
			var was = Thread.CurrentThread.CurrentCulture;
			Thread.CurrentThread.CurrentCulture = new CultureInfo(name);
			try { test(); }
			finally { Thread.CurrentThread.CurrentCulture = was; }
		}

		// Dataflow
		[Fact]
		public void PullPropertyRecomputesOnlyAfterItsSourceIsDirty()
		{
			var source = new PullField<int>(2);
			int runs = 0;
			var twice = new PullProperty<int> { generate = m => { Interlocked.Increment(ref runs); return source.Get(m) * 2; } };
			Assert.Equal(4, Settle(twice.Get));
			Assert.Equal(4, Settle(twice.Get));
			Assert.Equal(1, runs);
			source.Set(2); // same value: nobody is told
			source.Set(5);
			Assert.Equal(10, Settle(twice.Get));
			Assert.Equal(2, runs);
			twice.SetDirty();
			Assert.Equal(10, Settle(twice.Get));
			Assert.Equal(3, runs);
			twice.Anticipate(99); // a predicted value stands until the next computation
			Assert.Equal(99, twice.Current);
			Assert.Equal(10, Settle(twice.Get));
		}

		// A generator that throws leaves the property idle: a change of its input computes it again.
		[Fact]
		public void PullPropertyComputesAgainAfterItsGeneratorThrew()
		{
			var input = new PullField<int>(0);
			var tenfold = new PullProperty<int> { generate = m => { var v = input.Get(m); if (v == 0) throw new InvalidOperationException("no input"); return v * 10; } };
			using (new MTWaits())
				Assert.Throws<InvalidOperationException>(() => tenfold.Get(new ForceWait()));
			input.Set(4);
			Assert.Equal(40, Settle(tenfold.Get));
		}

		[Fact]
		public void ListAndCollectionFollowTheirSource()
		{
			var names = new PullField<string[]>(new[] { "a", "b" });
			var list = new PullListProperty<string> { generate = m => names.Get(m) };
			var coll = new PullCollection<string> { generate = m => names.Get(m).Reverse() };
			Assert.Equal(new[] { "a", "b" }, Settle(list.Get));
			// Read as the screens read it, with the main thread waiting (Settle would churn here: with
			// every thread counted as main, the collection's inner list re-dirties itself on each pass).
			using (new MTWaits())
			{
				IList<string> shown = coll.collection;
				Assert.Equal(new[] { "b", "a" }, shown);
				names.Set(new[] { "c", "d", "e" });
				Assert.Same(shown, coll.collection); // refilled in place
				Assert.Equal(new[] { "e", "d", "c" }, shown);
			}
			Assert.Equal(new[] { "c", "d", "e" }, Settle(list.Get));
		}

		[Fact]
		public void PullFieldModifyStoredNotifiesOnlyWhenTheModifierSaysSo()
		{
			var field = new PullField<List<int>>(new List<int> { 1 });
			int told = 0;
			var reader = new Handle(() => told++);
			Assert.Equal(new[] { 1 }, field.Get(reader));
			Assert.False(field.ModifyStored(f => false));
			Assert.Equal(0, told);
			Assert.True(field.ModifyStored(f => { f.Look.Add(2); return true; }));
			Assert.Equal(1, told);
			Assert.Equal(new[] { 1, 2 }, field.Get());
			GC.KeepAlive(reader);
		}

		static int staticHeard;
		static void HeardStatically(object sender, System.ComponentModel.PropertyChangedEventArgs e) { Interlocked.Increment(ref staticHeard); }

		// A static method subscribed through the weak event manager is called on every fire.
		[Fact]
		public void WeakPropertyEventsReachAStaticHandler()
		{
			var events = new PropertyChanges();
			var source = new object();
			events.AddListener(source, HeardStatically);
			events.Fire(source, new System.ComponentModel.PropertyChangedEventArgs("Rate"));
			events.Fire(source, new System.ComponentModel.PropertyChangedEventArgs("Rate"));
			Assert.Equal(2, staticHeard);
			GC.KeepAlive(source);
		}

		// Repository
		[Fact]
		public void RepositorySettingsGeneratorsAndFunctions()
		{
			// EstablishSetting persists through CTRegistry (Mono's emulated registry under ~/.mono).
			const string key = "CoreTestsSetting";
			string stamp = Guid.NewGuid().ToString();
			var first = new Repository();
			first.EstablishSetting(key, "unset");
			int told = 0;
			var reader = new Handle(() => told++);
			first.Get<string>(reader, key);
			first.SetValue(key, stamp);
			Assert.Equal(1, told);
			var second = new Repository();
			second.EstablishSetting(key, "unset");
			Assert.Equal(stamp, second.Get<string>(key));

			second.SetValue("Base", 4);
			second.SetGenerator<int>("Twice", m => 2 * second.Get<int>(MarkDirty.GetHandle(m), "Base"));
			Assert.Equal(8, second.Pull<int>(null, "Twice"));
			second.SetFunc<int, int, int>("Add", (a, b) => a + b);
			Assert.Equal(5, second.Call<int, int, int>("Add", 2, 3));
			Assert.Equal(0, second.Call<int, int>("NoSuchFunction", 1));

			Repository.InProcess.SetValue("CoreTestsProbe", stamp);
			Assert.Equal(stamp, EnhancedSyncContext.Cur().Session.Get<string>("CoreTestsProbe"));
			GC.KeepAlive(reader);
		}

		// Scheduling under NoTrackedJobImpl
		[Fact]
		public async Task SchedulerRunsJobsAndSyncEvalWaitsForAValue()
		{
			var pooled = new ManualResetEventSlim();
			bool onPool = false;
			TrackedJob.RunAsync(() => { onPool = Thread.CurrentThread.IsThreadPoolThread; pooled.Set(); });
			bool background = false;
			Assert.True(TrackedJob.SchedBackground(() => background = true));
			Assert.True(background); // no UI: the main-thread queue runs at once
			Assert.Equal(42, TrackedJob.GetInMainThread(() => 42));
			var clock = Stopwatch.StartNew();
			long firedAt = -1;
			var delayed = new ManualResetEventSlim();
			int delayedRuns = 0;
			Action later = () => { Interlocked.Increment(ref delayedRuns); firedAt = clock.ElapsedMilliseconds; delayed.Set(); };
			TrackedJob.RunDelayed(later, 200);
			TrackedJob.RunDelayed(later, 200); // the same action while pending: one job, its delay restarted
			Assert.True(pooled.Wait(5000) && onPool);
			Assert.True(delayed.Wait(5000));
			Assert.True(firedAt >= 150, "ran after " + firedAt + " ms");

			var r = new Repository();
			TrackedJob.RunDelayed(() => r.SetValue("Answer", 42), 100);
			Assert.Equal(42, new SyncEval<int>(h => r.Get<int>(h, "Answer")).Provide(TimeSpan.FromSeconds(5)));
			TrackedJob.RunDelayed(() => r.SetValue("Later", 7), 100);
			Assert.Equal(7, await new SyncEval<int>(h => r.Get<int>(h, "Later")).Get(TimeSpan.FromSeconds(5)));
			var never = new SyncEval<int>(h => r.Get<int>(h, "Never")) { ThrowOnTimeout = true };
			await Assert.ThrowsAsync<TimeoutException>(() => never.Get(TimeSpan.FromMilliseconds(200)));
			Assert.Equal(1, delayedRuns);
		}

		static async Task<int> ResumeAfterAWait() { await Task.Delay(10); return 1; }

		// Code that awaits under an actor wrapper on a thread with no context of its own resumes.
		[Fact]
		public void AwaitUnderSyncWrapResumesWithoutAPreviousContext()
		{
			Task<int> resumed = null;
			var t = new Thread(() =>
			{
				SynchronizationContext.SetSynchronizationContext(null);
				using (new SyncWrap("seed creator"))
					resumed = ResumeAfterAWait();
			});
			t.Start();
			t.Join();
			Assert.True(resumed.Wait(5000));
		}

		// JSON
		[Fact]
		public void JsonRoundTripsNestedObjectsAndListsAndReportsBadText()
		{
			string text = JSONSerialization.Serialize(new
			{
				name = "Ann \"A\"\r\n",
				count = 3,
				inner = new { ok = true, none = (string)null },
				items = new object[] { "x", 1.5m, new { deep = new[] { "y" } } },
			});
			var top = (Dictionary<string, object>)JSONParsing.ParseExact(text);
			Assert.Equal("Ann \"A\"\r\n", top["name"]);
			Assert.Equal(3m, top["count"]);
			var inner = (Dictionary<string, object>)top["inner"];
			Assert.Equal(true, inner["ok"]);
			Assert.Null(inner["none"]);
			var items = (object[])top["items"];
			Assert.Equal("x", items[0]);
			Assert.Equal(1.5m, items[1]);
			Assert.Equal(new object[] { "y" }, ((Dictionary<string, object>)items[2])["deep"]);
			Assert.Equal(2.5e3, JSONParsing.Parse("2.5e3 trailing"));
			InCulture("de-DE", () =>
			{
				// JSON numbers and dates don't follow the desk's regional settings
				Assert.Equal("[1.5,\"2023-07-04T15:30:00.0000Z\"]", JSONSerialization.Serialize(new object[] { 1.5m, new DateTime(2023, 7, 4, 15, 30, 0, DateTimeKind.Utc) }).Trim());
				Assert.Equal(1.5m, JSONParsing.Parse("1.5"));
			});
			InCulture("th-TH", () => Assert.Equal("\"2023-07-04T15:30:00.0000Z\"", JSONSerialization.Serialize(new DateTime(2023, 7, 4, 15, 30, 0, DateTimeKind.Utc))));

			Assert.Equal("Expecting ':', not '1'", Assert.ThrowsAny<Exception>(() => JSONParsing.Parse("{\"a\" 1}")).Message);
			Assert.Equal("End of data expected, not 'x'", Assert.ThrowsAny<Exception>(() => JSONParsing.ParseExact("[1] x")).Message);
			Assert.Equal("Expecting closing quote for string", Assert.ThrowsAny<Exception>(() => JSONParsing.Parse("[\"open")).Message);
		}

		// Casts, dates, rounding
		[Fact]
		public void CastsDatesAndRounding()
		{
			InCulture("en-US", () =>
			{
				Assert.Equal(string.Empty, Cast.ToString(null));
				Assert.Equal("12", Cast.ToString(12));
				Assert.Equal(1234.50m, Cast.ToDecimal("$1,234.50"));
				Assert.Equal(-12m, Cast.ToDecimal("(12)"));
				Assert.Equal(3.5m, Cast.ToDecimal(3.5));
				Assert.Equal(0m, Cast.ToDecimal("twelve"));
				Assert.Equal(new DateTime(2023, 7, 4, 15, 30, 0), Cast.ToDate("07042023153000"));
				Assert.Equal(new DateTime(2023, 7, 4), Cast.ToDate("07042023", true));
				Assert.Equal(new DateTime(2023, 7, 4), Cast.ToDate("July 4, 2023"));
				Assert.Equal(DateTime.MinValue, Cast.ToDate("1700-01-01"));
				Assert.Equal(DateTime.MinValue, Cast.ToDate("not a date"));
			});
			// month steps keep the end-of-month anchor; half-month steps go between the two billing days
			var due = new CursoredDate(2023, 1, 31);
			due.AddMonths(1);
			Assert.Equal(new DateTime(2023, 2, 28), due.Core.Date);
			due.AddMonths(1);
			Assert.Equal(new DateTime(2023, 3, 31), due.Core.Date);
			var pay = new CursoredDate(2023, 3, 1);
			pay.AddHalfMonth();
			Assert.Equal(new DateTime(2023, 3, 16), pay.Core.Date);
			pay.AddHalfMonth();
			Assert.Equal(new DateTime(2023, 4, 1), pay.Core.Date);
			pay.SubtractHalfMonth();
			Assert.Equal(new DateTime(2023, 3, 16), pay.Core.Date);
			Assert.Equal(31, CursoredDate.DaysBetween(pay, new CursoredDate(2023, 2, 13)));
			Assert.Equal(2.34m, Rounding.RoundDecimal(2.345m, 2, MidpointRounding.ToEven));
			Assert.Equal(2.35m, Rounding.RoundDecimal(2.345m, 2, MidpointRounding.AwayFromZero));
		}

		// Script text given to a nullable parameter arrives as its value.
		[Fact]
		public void CastTurnsTextIntoANullableNumber()
		{
			Assert.Equal(12, (int?)Cast.ToType("12", typeof(int?)));
		}

		// Exclusion (the opposite-order deadlock is in LockTests)
		[Fact]
		public void BetterlockExcludesAndRwlockSharesOnlyReaders()
		{
			object guarded = new object();
			int inside = 0, most = 0;
			ThreadStart work = () =>
			{
				for (int i = 0; i < 200; i++)
					using (new betterlock(guarded))
					{
						most = System.Math.Max(most, Interlocked.Increment(ref inside));
						Thread.Yield();
						Interlocked.Decrement(ref inside);
					}
			};
			var threads = Enumerable.Range(0, 3).Select(i => new Thread(work)).ToList();
			threads.ForEach(t => t.Start());
			Assert.True(threads.All(t => t.Join(20000)));
			Assert.Equal(1, most);
			using (new betterlock(guarded))
			{
				using (new betterlock(guarded)) { } // reentrant by default
				Assert.Throws<Exception>(() => new betterlock(guarded, false));
			}

			object shared = new object();
			var held = new ManualResetEventSlim();
			var release = new ManualResetEventSlim();
			var reader = new Thread(() => { using (new rwlock(shared, true)) { held.Set(); release.Wait(); } });
			reader.Start();
			held.Wait();
			var second = new RWLock();
			Assert.True(second.LockRead(shared, 1000));
			second.UnLock();
			Assert.False(new RWLock().LockWrite(shared, 200));
			release.Set();
			Assert.True(reader.Join(5000));
			var writer = new RWLock();
			Assert.True(writer.LockWrite(shared, 1000));
			writer.UnLock();
		}

		// A thread holding only the read lock does not get the write lock on the same object.
		[Fact]
		public void RwlockRefusesAWriteLockOverThisThreadsReadLock()
		{
			object shared = new object();
			var reader = new RWLock();
			Assert.True(reader.LockRead(shared, 1000));
			try { Assert.Throws<LockRecursionException>(() => new RWLock().LockWrite(shared, 200)); }
			finally { reader.UnLock(); }
		}

		// Roles and users
		class AnswerAtOnce : IHatResolver
		{
			public void GetHats(int id, Action<string> onresult) { onresult("Loan Officer\r\n\r\nProcessor"); }
		}

		[Fact]
		public void UserReadsItsXmlRecordAndHats()
		{
			var u = new User(12, XElement.Parse("<user name='Ann Lee' username='ann' channelType='sms' companyid='7' role='Processor'/>"), new AnswerAtOnce());
			Assert.Equal("Ann Lee", u.Name);
			Assert.Equal("sms!ann", u.NonBlankUserName);
			Assert.Equal(7, u.PrimaryEmployer);
			Assert.Equal("Processor", u.PrimaryRole);
			Assert.Null(u.LastLogin);
			// Read with the main thread waiting (MTWaits, as AppTests' Settled reads): the hats compute at once
			// on this thread, not behind pool work that earlier tests left (which timed Settle out under load).
			using (new MTWaits())
				Assert.Equal(new[] { "Loan Officer", "Processor" }, Settle(u.GetHats));
		}

		[Fact]
		public void RolesAreBuiltFromTheSettingsXml()
		{
			var xml = XElement.Parse(@"<settings><focus setting='Role'>
				<choice value='Loan Officer'><alias>lo</alias></choice>
				<choice value='Borrower' employee='False' assumed='True'/>
				<choice value='Visitor' employee='False'/>
				</focus></settings>");
			var r = new Repository();
			r.SetGenerator<XElement>("FocusSettingsXml", m => xml);
			r.SetValue("TargetInfo", r); // 015 App uses one repository for target and session
			var manager = new RoleChManager(r);
			var owner = new User(12, XElement.Parse("<user name='Ann'/>"), null);
			r.SetGenerator<User>("OwnerObject", m => owner);
			r.SetGenerator<List<ProposedRole>>("ProposedRoles", m => new List<ProposedRole>
				{ new ProposedRole { sname = "lo", companyid = 12 }, new ProposedRole { sname = "Nobody" } });
			// the chosen flags, kept as 016's RolesSelectedDS keeps them: one PullField per role key
			var flags = new Dictionary<string, PullField<bool>>();
			Func<string, PullField<bool>> flag = k =>
			{
				lock (flags)
				{
					PullField<bool> f;
					if (!flags.TryGetValue(k, out f)) flags[k] = f = new PullField<bool>(k == "Loan Officer12");
					return f;
				}
			};
			r.SetFunc<IMarkDirty, string, bool>("IsRoleSelected", (m, k) => flag(k).Get(m));
			r.SetFunc<string, bool, bool>("ChangeRoleSelected", (k, on) => { bool was = flag(k).Look; flag(k).Set(on); return was != on; });
			var roles = new RolesPresentation(r);
			using (new MTWaits()) // as RoleCh does: the reads wait for their values
			{
				Assert.Equal(new[] { "Loan Officer", "Borrower", "Administrator", "Software Developer", "Forms Developer", "Compliance Manager" },
					manager.pull_targetdefs.Get().Select(c => c.simplename));
				Assert.Equal(new[] { "Borrower", "Loan Officer" }, roles.Offered.Select(c => c.ShowName));
				Assert.Equal(new[] { "Loan Officer12" }, roles.GetChosen((IMarkDirty)null).Select(c => c.KeyName2));
				Assert.True(r.Pull<bool>(null, "HasEditAuthority"));
			}
			// turning on an organization role turns the others off; turning the last one off picks another
			RoleCh borrower = roles.Offered[0];
			borrower.RoleActive = true;
			using (new MTWaits())
			{
				Assert.Equal(new[] { "Borrower0" }, roles.GetChosen((IMarkDirty)null).Select(c => c.KeyName2));
				Assert.False(r.Pull<bool>(null, "HasEditAuthority"));
			}
			borrower.RoleActive = false;
			using (new MTWaits())
				Assert.Equal(new[] { "Loan Officer12" }, roles.GetChosen((IMarkDirty)null).Select(c => c.KeyName2));
		}
	}

	// URL building. ServicePath and DevModeSource are one setting for the whole process, so the
	// tests that set them share one collection and do not run side by side.
	[Collection("ServicePath")]
	public class UrlTests
	{
		[Fact]
		public void UrlsFollowTheServicePath()
		{
			Values.EditPoint.ServicePath = "127.0.0.1/";
			Assert.Equal("http://127.0.0.1/login.aspx", Values.PublicWebCall("login.aspx"));
			Assert.Equal("https://127.0.0.1/agentdata.aspx", Values.AgentTLSServiceAspx);
			Assert.Equal(Values.StaticDir + "target-one-images/logo_a.png", Values.StaticResource("Target One", "images/logo_a.png"));
		}

		[Fact]
		public void TestAlternateFindsTheLocalAlphaFile()
		{
			// Alpha test mode: a marker file and replacements under TestSupport.alphadir ("C:/TEST/", a
			// relative folder under Mono), and the level set on the program's DevModeSource.
			string page = TestSupport.alphadir + "target/forms/loan.xml";
			Directory.CreateDirectory(Path.GetDirectoryName(page));
			File.WriteAllText(TestSupport.alphadir + "enabletest.xml", "<test/>");
			File.WriteAllText(page, "<forms/>");
			var dev = new DevModeSource();
			try
			{
				dev.Level = TestSupport.SkipBeta; // alpha only: nothing goes to the beta site
				Assert.True(CoreTests.Settle(m => dev.pull_alpha.Get(m)));
				Assert.Equal(page, TestSupport.TestAlternate("http://files.example/target-forms/loan.xml"));
				Assert.Null(TestSupport.TestAlternate("http://files.example/target-forms/other.xml"));
				dev.Level = TestSupport.ReleaseOnly;
				Assert.Null(TestSupport.TestAlternate("http://files.example/target-forms/loan.xml"));
			}
			finally
			{
				dev.Level = TestSupport.ReleaseOnly;
				Directory.Delete(TestSupport.alphadir, true);
			}
		}
	}
}
