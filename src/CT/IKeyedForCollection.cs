namespace CT
{
	/// <summary>
	/// Marks an IKeyed item whose key may be used to update a collection of such items in place
	/// (CTUtil.TransferOptimize: ObservedByKey keeps items whose keys remain).
	/// </summary>
	public interface IKeyedForCollection : IKeyed
	{
	}

	/// <summary>Marks an item whose key is not to be used for updating collections, even when it is IKeyed.</summary>
	public interface IgnoreKey
	{
	}
}
