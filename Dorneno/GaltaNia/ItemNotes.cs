namespace Dorneno.GaltaNia
{
	/// <summary>The notes of an item, as stored in the ItemNotes node of its memo XML.</summary>
	public class ItemNotes
	{
	}
}
