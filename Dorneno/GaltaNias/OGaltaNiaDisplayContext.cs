using Dorneno.GaltaNia;

namespace Dorneno.GaltaNias
{
	/// <summary>The values the display of an item passes along with it, by name.</summary>
	public class OGaltaNiaDisplayContext : IGaltaNiaDisplayContext
	{
	}
}
