using System;
using System.Collections;
using System.Collections.Specialized;
using System.Data;
using System.Xml;
using Dorneno.GaltaNia;

namespace Dorneno.DornenoApp
{
	/// <summary>
	/// The role an item has in a link (an address linked to a case as applicant, ...). The role
	/// is kept in an extension item of type ITEMRELEXT: its parent is the related item, TEXT1 is
	/// the role key, and the ITEMREL row points to it with ITEMREL_EXTENSION_KEY.
	/// </summary>
	public static class ItemRole
	{
		public const string ExtensionItemType = "ITEMRELEXT";

		/// <summary>
		/// Writes a LINKROLE element with the given attributes (mainitemkey, ismainitemparent,
		/// reltypekey, relatedkey, rolekey) as the document.
		/// </summary>
		public static void GenerateLinkRoleXML(StringDictionary attributeValues, ref XmlDocument xmlDoc)
		{
			if (xmlDoc == null)
				xmlDoc = new XmlDocument();
			XmlElement xeRole = xmlDoc.CreateElement("LINKROLE");
			foreach (DictionaryEntry de in attributeValues)
				xeRole.SetAttribute((string)de.Key, (string)de.Value ?? string.Empty);
			xmlDoc.RemoveAll();
			xmlDoc.AppendChild(xeRole);
		}

		/// <summary>
		/// Links the main item and the related item of a LINKROLE element (when they are not
		/// linked yet) and gives the link the role. False when the element lacks a key.
		/// </summary>
		public static bool LinkRoleFromXML(IGaltaNia item, string sXml)
		{
			App app = item.Application;
			IElsaRio db = app.DataConn;
			XmlDocument xmlDoc = new XmlDocument();
			xmlDoc.LoadXml(sXml);
			XmlElement xeRole = xmlDoc.DocumentElement;
			string sMainKey = xeRole.GetAttribute("mainitemkey");
			string sRelatedKey = xeRole.GetAttribute("relatedkey");
			string sRelType = xeRole.GetAttribute("reltypekey");
			string sRoleKey = xeRole.GetAttribute("rolekey");
			if (sMainKey.Length == 0 || sRelatedKey.Length == 0 || sRoleKey.Length == 0)
				return false;

			bool bMainIsParent = xeRole.GetAttribute("ismainitemparent") == "1";
			string sParentKey = bMainIsParent ? sMainKey : sRelatedKey;
			string sChildKey = bMainIsParent ? sRelatedKey : sMainKey;

			string sRelWhere = " WHERE PARENT_KEY = {0} AND CHILD_KEY = {1}" +
				(sRelType.Length > 0 ? " AND RELTYPE_KEY = {2}" : string.Empty) + " AND ITEMREL_DELETED IS NULL";
			string sItemRelKey = db.SqlFirstString(app.SqlCommand("SELECT ITEMREL_KEY FROM ITEMREL" + sRelWhere, sParentKey, sChildKey, sRelType));
			if (sItemRelKey.Length == 0)
			{
				sItemRelKey = NewKey();
				string sParentType = app.Item.GetItemType(sParentKey);
				string sChildType = app.Item.GetItemType(sChildKey);
				db.SqlExec(app.SqlCommand("INSERT INTO ITEMREL (ITEMREL_KEY, PARENT_KEY, CHILD_KEY, PARENT_TYPE, CHILD_TYPE, RELTYPE_KEY) VALUES ({0}, {1}, {2}, {3}, {4}, {5})",
					sItemRelKey, sParentKey, sChildKey, sParentType.Length > 0 ? sParentType : null, sChildType.Length > 0 ? sChildType : null, sRelType.Length > 0 ? sRelType : null));
			}

			string sExtKey = db.SqlFirstString(app.SqlCommand("SELECT ITEMREL_EXTENSION_KEY FROM ITEMREL WHERE ITEMREL_KEY = {0}", sItemRelKey));
			if (sExtKey.Length == 0)
			{
				sExtKey = NewKey();
				db.SqlExec(app.SqlCommand("INSERT INTO ITEM (ITEM_KEY, ITEMTYPE_KEY, IT_PARENT_KEY, TEXT1, ITEM_CREATED) VALUES ({0}, {1}, {2}, {3}, {4})",
					sExtKey, ExtensionItemType, sRelatedKey, sRoleKey, DateTime.Now));
				db.SqlExec(app.SqlCommand("UPDATE ITEMREL SET ITEMREL_EXTENSION_KEY = {0} WHERE ITEMREL_KEY = {1}", sExtKey, sItemRelKey));
			}
			else
			{
				db.SqlExec(app.SqlCommand("UPDATE ITEM SET TEXT1 = {0} WHERE ITEM_KEY = {1}", sRoleKey, sExtKey));
			}
			app.Item.SetItemTimeStamp(sMainKey);
			return true;
		}

		/// <summary>
		/// The roles that links may be given (ROLE items; SUBJECT1 is the name) as a DataSet with
		/// the table ROLE (ITEM_KEY, SUBJECT1): with bIncludeDeleted also deleted roles, with
		/// bOrderByName ordered by name.
		/// </summary>
		public static DataSet GetRoles(App app, bool bIncludeDeleted, bool bOrderByName)
		{
			string sSql = "SELECT ITEM_KEY, SUBJECT1 FROM ITEM WHERE ITEMTYPE_KEY = 'ROLE'";
			if (!bIncludeDeleted)
				sSql += " AND ITEM_DELETED IS NULL";
			if (bOrderByName)
				sSql += " ORDER BY SUBJECT1";
			DataSet ds = new DataSet("ITEMS");
			app.DataConn.SqlQuery(sSql, ds, "ROLE");
			return ds;
		}

		private static string NewKey()
		{
			return Guid.NewGuid().ToString("N").ToUpper();
		}
	}
}
