using System;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;

namespace Dorneno.GaltaNia
{
	/// <summary>
	/// A document template: a file (BLOB) item linked below a template table (DOCUMENTTEMPLATE).
	/// TEXT1 holds its name, SUBJECT2 its file name.
	/// </summary>
	public partial class GaltaNiaTemplate : GaltaNia, IGaltaNiaTemplate
	{
		private const string TEMPLATETABLE = "DOCUMENTTEMPLATE";

		public GaltaNiaTemplate(string sItemKey, App app) : base(sItemKey, app) { }
		public GaltaNiaTemplate() { }

		/// <summary>The name of the template (TEXT1); its key when it has none or doesn't exist.</summary>
		public string TemplateName
		{
			get
			{
				string sName = Exists ? DornenoGlobal.ConvertNullAndTrim(ItemDataRow["TEXT1"]) : string.Empty;
				return sName.Length > 0 ? sName : ItemKey;
			}
		}

		/// <summary>
		/// The live template of the table sTableKey whose file name (SUBJECT2) is sFileName,
		/// ignoring case; null when there is none.
		/// </summary>
		public static IGaltaNiaTemplate GetItemFromTemplate(string sFileName, App app, string sTableKey)
		{
			return FindTemplate(app, sTableKey, "SUBJECT2", sFileName);
		}

		/// <summary>
		/// The live template of the table sTableKey (DOCUMENTTEMPLATE when empty) whose name
		/// (TEXT1) is sDescription, ignoring case; null when there is none.
		/// </summary>
		public static IGaltaNiaTemplate GetItemFromTemplateDescription(string sDescription, string sTableKey, App app)
		{
			return FindTemplate(app, sTableKey, "TEXT1", sDescription);
		}

		private static IGaltaNiaTemplate FindTemplate(App app, string sTableKey, string sField, string sValue)
		{
			if (string.IsNullOrEmpty(sValue))
				return null;
			if (string.IsNullOrEmpty(sTableKey))
				sTableKey = TEMPLATETABLE;
			IElsaRio db = app.DataConn;
			string sKey = db.SqlFirstString(app.SqlCommand("SELECT ITEM_KEY FROM ITEM WHERE ITEMTYPE_KEY = 'BLOB' AND ITEM_DELETED IS NULL AND " + db.UpperWhenNeeded(sField)
				+ " = {0} AND ITEM_KEY IN (SELECT CHILD_KEY FROM ITEMREL WHERE PARENT_KEY = {1} AND ITEMREL_DELETED IS NULL) ORDER BY ITEM_KEY", sValue.Trim().ToUpper(), sTableKey));
			return sKey.Length > 0 ? new GaltaNiaTemplate(sKey, app) : null;
		}
	}
}
