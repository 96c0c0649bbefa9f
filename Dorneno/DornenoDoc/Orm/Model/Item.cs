namespace Dorneno.DornenoDoc.Orm.Model
{
	/// <summary>The ORM entity of an ITEM row.</summary>
	public class Item
	{
	}

	/// <summary>The ORM entity of an ITEMREL row.</summary>
	public class ItemRel
	{
	}
}
