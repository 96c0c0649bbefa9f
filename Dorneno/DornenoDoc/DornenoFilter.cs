namespace Dorneno.DornenoDoc
{
	/// <summary>The filter of an item list: its fields and the SQL they give.</summary>
	public class DornenoFilter
	{
	}
}
