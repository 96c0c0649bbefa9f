using System;
using System.Globalization;
using Dorneno.DornenoDoc;

namespace Dorneno.DornenoApp
{
	/// <summary>How the values of fields are shown, by the format of the field and the user's language.</summary>
	public class FieldFormat
	{
		private readonly App m_App;

		public FieldFormat(App app)
		{
			m_App = app;
		}

		/// <summary>
		/// A number as the field shows it: in the field's format (a .NET number format such as
		/// N2 or #,##0.00, after an optional "display:"), in the culture of the user's language.
		/// Empty for no value; other values as text.
		/// </summary>
		public string GetFormattedField(DornenoField field, object oValue)
		{
			if (oValue == null || oValue is DBNull)
				return string.Empty;
			decimal dValue;
			if (oValue is IConvertible && !(oValue is string))
				dValue = Convert.ToDecimal(oValue);
			else if (!decimal.TryParse(oValue.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out dValue))
				return oValue.ToString().Trim();
			string sFormat = field.HasFormat ? field.Format : string.Empty;
			if (sFormat.StartsWith("display:"))
				sFormat = sFormat.Substring("display:".Length);
			CultureInfo culture;
			try
			{
				culture = CultureInfo.GetCultureInfo(m_App.User.Language.ToLower());
			}
			catch (CultureNotFoundException)
			{
				culture = CultureInfo.InvariantCulture;
			}
			return sFormat.Length > 0 ? dValue.ToString(sFormat, culture) : dValue.ToString(culture);
		}
	}
}
