namespace Dorneno.DornenoDoc
{
	/// <summary>A list of strings joined by a separator, trimmed or SQL-encoded on the way in.</summary>
	public class DornenoStringList
	{
	}
}
