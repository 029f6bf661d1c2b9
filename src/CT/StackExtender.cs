using System;





using Deadlock;

namespace CT
{
	/// <summary>
	/// An reusable object that extends a
	/// ThreadStart for higher class functionality.
	/// </summary>

 	public class StackExtender :SafeEventWait
	{	Action a;

		System.Exception rethrow=null;

		public StackExtender( Action ai)
		{	a = ai;
		}

		void Go()
		{	try {
				a.Invoke();
				TrySet();

			} catch( System.Exception cx)
			{	rethrow = cx;
				// The failure is kept so Wait can throw it on the waiting thread after the job
				// ends.
				TrySetFailed( cx);
			}
		}

		public void Wait()
		{
				rethrow = null;
				Reset();
				TrackedJob.RunAsync( Go);
				WaitOne();
				
			// Wait only throws once WaitOne returns, so the job's error reaches the caller.
			if (rethrow!=null)
			throw rethrow;
		}
	}
}
