using System;
using System.Diagnostics;
using Dorneno.DornenoApp;
using Dorneno.DornenoApp.Db;

namespace Dorneno.GaltaNia
{
	/// <summary>
	/// The extension of an item relation: an ITEMREL_EXTENSION item that ITEMREL.ITEMREL_EXTENSION_KEY
	/// points to. Its parent (IT_PARENT_KEY) is the address the relation goes through.
	/// </summary>
	public class GaltaNiaRelExtension : GaltaNia, IGaltaNiaRelExtension
	{
		private const string EXTENSIONITEMTYPE = "ITEMREL_EXTENSION";

		/// <summary>The address for an extension still to be created.</summary>
		private string m_sAddressItemKey = string.Empty;

		public GaltaNiaRelExtension(string sItemKey, App app) : base(sItemKey, app) { }
		public GaltaNiaRelExtension(string sItemKey) : base(sItemKey) { }
		public GaltaNiaRelExtension() { }

		/// <summary>The address of the extension: its parent, or the one set for a new extension.</summary>
		public string AddressItemKey
		{
			get
			{
				if (ItemKey.Length > 0 && Application != null && Exists)
					return ParentItem;
				return m_sAddressItemKey;
			}
		}

		/// <summary>
		/// Points this object at the extension of the live relation from sParentKey to sChildKey
		/// (of type sRelTypeKey when given). With no child key, sParentKey is the address of an
		/// extension still to be created. False when no relation with an extension is found.
		/// </summary>
		public bool SetItemRelExtension(string sParentKey, string sParentType, string sChildKey, string sChildType, string sRelTypeKey)
		{
			try
			{
				if (string.IsNullOrEmpty(sChildKey))
				{
					ItemKey = string.Empty;
					m_sAddressItemKey = sParentKey ?? string.Empty;
					return m_sAddressItemKey.Length > 0;
				}
				m_sAddressItemKey = string.Empty;
				IElsaRio db = Application.DataConn;
				CommandParameterCollection cmdParams = new CommandParameterCollection();
				cmdParams.Add(new CommandParameter { ParameterName = "Parent", Value = sParentKey ?? string.Empty, DataType = DbDataType.String });
				cmdParams.Add(new CommandParameter { ParameterName = "Child", Value = sChildKey, DataType = DbDataType.String });
				string sSql = "SELECT ITEMREL_EXTENSION_KEY FROM ITEMREL WHERE PARENT_KEY=" + db.FormatParam("Parent") +
					" AND CHILD_KEY=" + db.FormatParam("Child") + " AND ITEMREL_DELETED IS NULL";
				if (!string.IsNullOrEmpty(sParentType))
				{
					sSql += " AND PARENT_TYPE=" + db.FormatParam("ParentType");
					cmdParams.Add(new CommandParameter { ParameterName = "ParentType", Value = sParentType, DataType = DbDataType.String });
				}
				if (!string.IsNullOrEmpty(sChildType))
				{
					sSql += " AND CHILD_TYPE=" + db.FormatParam("ChildType");
					cmdParams.Add(new CommandParameter { ParameterName = "ChildType", Value = sChildType, DataType = DbDataType.String });
				}
				if (!string.IsNullOrEmpty(sRelTypeKey))
				{
					sSql += " AND RELTYPE_KEY=" + db.FormatParam("RelType");
					cmdParams.Add(new CommandParameter { ParameterName = "RelType", Value = sRelTypeKey, DataType = DbDataType.String });
				}
				ItemKey = db.SqlFirstString(db.CreateCommand(sSql, cmdParams));
				return ItemKey.Length > 0;
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex);
			}
			return false;
		}

		/// <summary>
		/// Creates a new extension below the address set by SetItemRelExtension and gives it to the
		/// relation sItemRelKey. False when there is no address or relation.
		/// </summary>
		public bool CreateItemRelExtension(string sItemRelKey)
		{
			try
			{
				if (string.IsNullOrEmpty(sItemRelKey) || m_sAddressItemKey.Length == 0)
					return false;
				string sAddressKey = m_sAddressItemKey;
				if (!NewItem(sAddressKey, EXTENSIONITEMTYPE))
					return false;
				m_sAddressItemKey = sAddressKey;
				return SetRelationExtension(sItemRelKey);
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex);
			}
			return false;
		}

		/// <summary>
		/// Creates a new extension as a copy of diSource (same address, same fields) and gives it
		/// to the relation sItemRelKey.
		/// </summary>
		public bool CreateFromSource(string sItemRelKey, IGaltaNiaRelExtension diSource)
		{
			try
			{
				if (string.IsNullOrEmpty(sItemRelKey) || diSource == null || !diSource.Exists)
					return false;
				if (!NewItem(diSource.AddressItemKey, EXTENSIONITEMTYPE))
					return false;
				CopyFieldsFromSource(diSource);
				return SetRelationExtension(sItemRelKey);
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex);
			}
			return false;
		}

		/// <summary>Deletes the extension this object points at; false when it points at none.</summary>
		public bool DeleteItemRelExtension()
		{
			if (ItemKey.Length == 0 || !Exists)
				return false;
			DeleteItem();
			return true;
		}

		/// <summary>
		/// Whether a relation may be made with this extension: there is none, or it exists and its
		/// address does too.
		/// </summary>
		public bool CanLink()
		{
			if (ItemKey.Length == 0)
				return true;
			if (!Exists)
				return false;
			string sAddressKey = ParentItem;
			return sAddressKey.Length == 0 || GetIGaltaNiaFromKey(sAddressKey, Application).Exists;
		}

		/// <summary>Points the relation sItemRelKey at this extension.</summary>
		private bool SetRelationExtension(string sItemRelKey)
		{
			IElsaRio db = Application.DataConn;
			return db.SqlExec(db.CreateCommand(
				"UPDATE ITEMREL SET ITEMREL_EXTENSION_KEY=" + db.FormatParam("Ext") + " WHERE ITEMREL_KEY=" + db.FormatParam("Rel"),
				new CommandParameter { ParameterName = "Ext", Value = ItemKey, DataType = DbDataType.String },
				new CommandParameter { ParameterName = "Rel", Value = sItemRelKey, DataType = DbDataType.String })) > 0;
		}
	}
}
