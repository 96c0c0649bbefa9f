namespace Dorneno.DornenoDoc
{
	/// <summary>A field of a profile: the item column it shows and how.</summary>
	public class DornenoField
	{
	}
}
