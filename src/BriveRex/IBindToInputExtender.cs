/*
 * Binding is skipped only for an IDocSpot whose ConcealMe is true.
 */
namespace BriveRex
{
	public static class IBindToInputExtender
	{
		public static bool BindingSkipped(this IBindToInput i)
		{
			var d = i as IDocSpot;
			if (d == null)
				return false;
			return d.ConcealMe;
		}
	}
}
