namespace CT
{
	/// <summary>
	/// An IKeyed item whose key identifies it across updates of an observed collection, so
	/// CTUtil keeps such collections by key (ObservedByKey) rather than by value.
	/// </summary>
	public interface IKeyedForCollection : IKeyed
	{
	}
}

namespace CT
{
	/// <summary>
	/// Marks an IKeyed type whose key is not used when collections of it are updated.
	/// </summary>
	public interface IgnoreKey
	{
	}
}
