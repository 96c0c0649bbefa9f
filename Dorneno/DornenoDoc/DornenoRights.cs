namespace Dorneno.DornenoDoc
{
	/// <summary>The rights of a user on an item.</summary>
	public class DornenoRights
	{
	}
}
