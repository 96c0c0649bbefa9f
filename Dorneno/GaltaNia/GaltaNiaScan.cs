using Dorneno.DornenoApp;
using Dorneno.GaltaNias;

namespace Dorneno.GaltaNia
{
	/// <summary>A scan page item (type SCAN): see OGaltaNiaScan.</summary>
	public class GaltaNiaScan : OGaltaNiaScan
	{
		public GaltaNiaScan(string sItemKey, App app) : base(sItemKey, app) { }
		public GaltaNiaScan() { }
	}
}
