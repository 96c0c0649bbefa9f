using System;
using System.Globalization;

namespace Dorneno.DornenoDoc
{
	/// <summary>
	/// Date texts in the forms databases read.
	/// </summary>
	public partial class DornenoDate
	{
		/// <summary>
		/// The timestamp (yyyyMMddHHmmss) of an item that has none: older than any other.
		/// </summary>
		public const string DEFAULT_TIMESTAMP = "00000000000000";

		private static readonly string[] s_asFormats =
		{
			"yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd",
			"dd-MM-yyyy HH:mm:ss", "dd-MM-yyyy HH:mm", "dd-MM-yyyy", "d-M-yyyy H:mm:ss", "d-M-yyyy H:mm", "d-M-yyyy",
			"dd/MM/yyyy HH:mm:ss", "dd/MM/yyyy HH:mm", "dd/MM/yyyy", "d/M/yyyy",
			"dd.MM.yyyy HH:mm:ss", "dd.MM.yyyy HH:mm", "dd.MM.yyyy", "d.M.yyyy"
		};

		private readonly DateTime m_dtValue;

		/// <summary>A date.</summary>
		public DornenoDate(DateTime dtValue)
		{
			m_dtValue = dtValue;
		}

		/// <summary>
		/// A date from a text, read as StringToDate reads it (a timestamp yyyyMMddHHmmss among
		/// others); DateTime.MinValue when it is no date.
		/// </summary>
		public DornenoDate(string sValue)
		{
			m_dtValue = StringToDate(sValue);
		}

		/// <summary>The date.</summary>
		public DateTime Value
		{
			get { return m_dtValue; }
		}

		/// <summary>
		/// The date as a timestamp (yyyyMMddHHmmss), the form of ITEM_TIMESTAMP; DEFAULT_TIMESTAMP
		/// for DateTime.MinValue.
		/// </summary>
		public string yyyymmddhhmmss()
		{
			if (m_dtValue == DateTime.MinValue)
				return DEFAULT_TIMESTAMP;
			return m_dtValue.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
		}

		public static string IsoDateTime(DateTime date)
		{
			return IsoDateTime(date, true);
		}

		/// <summary>
		/// yyyy-MM-dd HH:mm:ss, or yyyy-MM-dd without the time.
		/// </summary>
		public static string IsoDateTime(DateTime date, bool bUseTime)
		{
			return date.ToString(bUseTime ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// A date from a value: a DateTime as it is; a text as a timestamp (yyyyMMddHHmmss,
		/// yyyyMMddHHmm or yyyyMMdd), in ISO form, day first (dd-MM-yyyy, dd/MM/yyyy,
		/// dd.MM.yyyy, with or without time) or in the form of the current culture.
		/// DateTime.MinValue when it is no date.
		/// </summary>
		public static DateTime StringToDate(object oValue)
		{
			if (oValue is DateTime)
				return (DateTime)oValue;
			string sValue = DornenoGlobal.ConvertNullAndTrim(oValue);
			if (sValue.Length == 0)
				return DateTime.MinValue;

			DateTime dt;
			if (IsDigits(sValue))
			{
				string sFormat = sValue.Length == 14 ? "yyyyMMddHHmmss" : sValue.Length == 12 ? "yyyyMMddHHmm" : sValue.Length == 8 ? "yyyyMMdd" : null;
				if (sFormat != null && DateTime.TryParseExact(sValue, sFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
					return dt;
				return DateTime.MinValue;
			}
			if (DateTime.TryParseExact(sValue, s_asFormats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out dt))
				return dt;
			if (DateTime.TryParse(sValue, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out dt))
				return dt;
			return DateTime.MinValue;
		}

		/// <summary>
		/// A date from a text in the .NET format sFormat (e.g. "dd-MM-yyyy HH:mm"); a text in
		/// another form is read as StringToDate(object) reads it.
		/// </summary>
		public static DateTime StringToDate(string sValue, string sFormat)
		{
			DateTime dt;
			string sText = DornenoGlobal.ConvertNullAndTrim(sValue);
			if (!string.IsNullOrEmpty(sFormat) &&
				(DateTime.TryParseExact(sText, sFormat, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out dt) ||
				 DateTime.TryParseExact(sText, sFormat, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out dt)))
				return dt;
			return StringToDate(sText);
		}

		private static bool IsDigits(string sValue)
		{
			foreach (char c in sValue)
			{
				if (c < '0' || c > '9')
					return false;
			}
			return true;
		}
	}
}
