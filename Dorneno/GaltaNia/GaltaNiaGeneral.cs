using Dorneno.DornenoApp;

namespace Dorneno.GaltaNia
{
	/// <summary>
	/// An item of any type, handled only with the members every item has (for example the
	/// container of a user's selections).
	/// </summary>
	public class GaltaNiaGeneral : GaltaNia
	{
		public GaltaNiaGeneral(string sItemKey, App app) : base(sItemKey, app) { }
		public GaltaNiaGeneral() { }
	}
}
