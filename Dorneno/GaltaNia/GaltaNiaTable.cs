using Dorneno.DornenoApp;
using Dorneno.GaltaNias;

namespace Dorneno.GaltaNia
{
	/// <summary>
	/// A table item (a list of values with descriptions). The item members are those of
	/// OGaltaNiaTable; this class adds how the values of a table are shown.
	/// </summary>
	public class GaltaNiaTable : OGaltaNiaTable
	{
		public GaltaNiaTable() { }
		public GaltaNiaTable(string sTableItemKey, App app) : base(sTableItemKey, app) { }

		public enum TableValueStyle { TVS_DDT_IS_DESC_OR_VALUE, TVS_DWL_WITH_ITKEY_AND_TV, TVS_APILOOKUP }
	}
}
