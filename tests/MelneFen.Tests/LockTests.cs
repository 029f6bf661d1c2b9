/*
 * Two threads take the same two betterlock objects in opposite order, meeting at a barrier so that
 * each holds one. The test expects the cycle to end in a DeadLockException on at least one side
 * instead of a hang.
 */
using System;
using System.Threading;
using CT;
using Xunit;

namespace MelneFen.Tests
{
	public class LockTests
	{
		[Fact]
		public void OppositeOrderEndsInDeadLockException()
		{
			object first = new object(), second = new object();
			var bothHoldOne = new Barrier(2);
			Exception inA = null, inB = null;
			var a = new Thread(() =>
			{
				try
				{
					using (new betterlock(first))
					{
						bothHoldOne.SignalAndWait();
						Thread.Sleep(200);
						using (new betterlock(second)) { }
					}
				}
				catch (Exception e) { inA = e; }
			});
			var b = new Thread(() =>
			{
				try
				{
					using (new betterlock(second))
					{
						bothHoldOne.SignalAndWait();
						using (new betterlock(first)) { }
					}
				}
				catch (Exception e) { inB = e; }
			});
			a.Start(); b.Start();
			Assert.True(a.Join(15000) && b.Join(15000), "the threads hang");
			Assert.True(inA is DeadLockException || inB is DeadLockException);
			// Only one side may fail; the other thread is expected to get both locks.
			Assert.False(inA != null && inB != null);
		}
	}
}
