namespace Dorneno.DornenoDoc
{
	/// <summary>
	/// Makes objects by name: the first argument names what to make, the others initialise it.
	/// </summary>
	public interface IDornenoObjectFactory
	{
		object CreateObject(params object[] oInitArgs);
	}

	/// <summary>An item that belongs to exactly one parent item (e.g. a decision to its case).</summary>
	public interface IDornenoExclusiveItem
	{
	}
}
