using Dorneno.DornenoDoc;

namespace Dorneno.GaltaNias
{
	/// <summary>The value conversions of DornenoGlobal, for the item classes that call them by their bare name.</summary>
	public partial class OGaltaNia
	{
		protected static string ConvertNullAndTrim(object oValue)
		{
			return DornenoGlobal.ConvertNullAndTrim(oValue);
		}

		protected static bool ConvertNullToBool(object oValue)
		{
			return DornenoGlobal.ConvertNullToBool(oValue);
		}

		protected static int ConvertNullToInt32(object oValue)
		{
			return DornenoGlobal.ConvertNullToInt32(oValue);
		}

		protected static string DornenoGetUID()
		{
			return DornenoGlobal.DornenoGetUID();
		}
	}
}
