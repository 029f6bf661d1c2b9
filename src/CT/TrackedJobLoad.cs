namespace CT
{
	/// <summary>
	/// The scheduler's load on the 0-100 scale of TrackedJob.compute_loadfactor. TrackedJob calls
	/// Doubt whenever jobs are added, run or dropped; readers see the load measured then.
	/// </summary>
	public class TrackedJobLoad
	{
		public static readonly TrackedJobLoad Tracker = new TrackedJobLoad();

		public int Factor { get; private set; }

		public void Doubt()
		{
			Factor = TrackedJob.compute_loadfactor();
		}
	}
}
