using Dorneno.DornenoDoc;

namespace Dorneno.GaltaNias
{
	public partial class OGaltaNiaBlob
	{
		/// <summary>DornenoGlobal.ConvertNullAndTrim, as the blob's files call it.</summary>
		private static string ConvertNullAndTrim(object oValue)
		{
			return DornenoGlobal.ConvertNullAndTrim(oValue);
		}

		/// <summary>DornenoGlobal.ConvertNullToInt32, as the blob's files call it.</summary>
		private static int ConvertNullToInt32(object oValue)
		{
			return DornenoGlobal.ConvertNullToInt32(oValue);
		}
	}
}
