using System.Text;

namespace Dorneno.SigningService.Client
{
	/// <summary>
	/// Phone numbers of signers: the signing service sends its codes to a mobile number.
	/// </summary>
	public static class Validation
	{
		/// <summary>
		/// A phone number without spaces, dashes, dots, slashes and brackets; an international
		/// prefix 00 becomes '+'. "06-12 34 56 78" gives "0612345678", "0031 6 12345678" gives
		/// "+31612345678".
		/// </summary>
		public static string NormalizePhoneNumber(string sNumber)
		{
			StringBuilder sb = new StringBuilder();
			foreach (char c in (sNumber ?? string.Empty).Trim())
			{
				if (char.IsDigit(c) || (c == '+' && sb.Length == 0))
					sb.Append(c);
				else if (" -./()".IndexOf(c) < 0)
					sb.Append(c);
			}
			string sResult = sb.ToString();
			if (sResult.StartsWith("00"))
				sResult = "+" + sResult.Substring(2);
			return sResult;
		}

		/// <summary>
		/// True for a normalized number that can be a mobile one: Dutch 06 and 8 digits, +316 and
		/// 8 digits, or another country's number: '+' and 8 to 15 digits.
		/// </summary>
		public static bool PossibleMobileNumber(string sNumber)
		{
			string s = sNumber ?? string.Empty;
			if (s.Length < 2)
				return false;
			string sDigits = s.StartsWith("+") ? s.Substring(1) : s;
			foreach (char c in sDigits)
			{
				if (!char.IsDigit(c))
					return false;
			}
			if (!s.StartsWith("+"))
				return sDigits.Length == 10 && sDigits.StartsWith("06");
			if (sDigits.StartsWith("31"))
				return sDigits.Length == 11 && sDigits[2] == '6';
			return sDigits.Length >= 8 && sDigits.Length <= 15;
		}
	}
}
