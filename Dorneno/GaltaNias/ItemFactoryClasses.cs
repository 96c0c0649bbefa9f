// ItemFactory (003 Reason.cs) names an item class for each item type. Where Dorneno.GaltaNia
// already has the class of a type, the factory's name stands for it; item types that have no
// members of their own are plain items (Dorneno.GaltaNia.GaltaNia).
global using OGaltaNiaDocument = Dorneno.GaltaNia.GaltaNiaDocument;
global using OGaltaNiaContainer = Dorneno.GaltaNia.GaltaNiaContainer;
global using OGaltaNiaContact = Dorneno.GaltaNia.GaltaNiaContact;
global using OGaltaNiaFolderTab = Dorneno.GaltaNia.GaltaNiaFolderTab;
global using OGaltaNiaRelExtension = Dorneno.GaltaNia.GaltaNiaRelExtension;
global using OGaltaNiaTemplate = Dorneno.GaltaNia.GaltaNiaTemplate;
global using OGaltaNiaFavorite = Dorneno.GaltaNia.GaltaNia;
global using OGaltaNiaLBcatalog = Dorneno.GaltaNia.GaltaNia;
global using OGaltaNiaChecklist = Dorneno.GaltaNia.GaltaNia;
global using OGaltaNiaAdminLevel = Dorneno.GaltaNia.GaltaNia;
global using OGaltaNiaRpt = Dorneno.GaltaNia.GaltaNia;
global using OGaltaNiaHtmlTemplate = Dorneno.GaltaNia.GaltaNia;
global using OGaltaNiaManagementReportQuery = Dorneno.GaltaNia.GaltaNia;
global using OGaltaNiaAdminData = Dorneno.GaltaNia.GaltaNia;
global using OGaltaNiaRole = Dorneno.GaltaNia.GaltaNia;
global using OGaltaNiaCaseRelation = Dorneno.GaltaNia.GaltaNia;
global using OGaltaNiaQrSplitterPage = Dorneno.GaltaNia.GaltaNia;
global using OGaltaNiaGeoMapLayer = Dorneno.GaltaNia.GaltaNia;
global using OGaltaNiaDecisionChapter = Dorneno.GaltaNia.GaltaNia;
global using OGaltaNiaApprovalRoute = Dorneno.GaltaNia.GaltaNia;

using System.Collections.Generic;
using System.Data;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Dorneno.GaltaNia;

namespace Dorneno.GaltaNias
{
	/// <summary>An address item (ADDRESS).</summary>
	public class OGaltaNiaAddress : GaltaNia.GaltaNia, IGaltaNiaAddress
	{
		public OGaltaNiaAddress(string sItemKey, App app) : base(sItemKey, app) { }
		public OGaltaNiaAddress() { }
	}

	/// <summary>
	/// A user item (USRINFO): TEXT7 holds the user name, FIRSTNAME, PREFIX and SURNAME the full
	/// name; its DORNENO_USER row (the user key is the item key) holds the rights.
	/// </summary>
	public class OGaltaNiaUser : GaltaNia.GaltaNia, IGaltaNiaUser
	{
		public OGaltaNiaUser(string sItemKey, App app) : base(sItemKey, app) { }
		public OGaltaNiaUser() { }

		/// <summary>A new user, under USERMENU as a rule; the caller fills TEXT7 and commits.</summary>
		public override bool NewItem(string sParentKey, string sItemType)
		{
			return NewItem(sParentKey, sItemType, DornenoGlobal.DornenoGetUID());
		}

		public override bool NewItem(string sParentKey, string sItemType, string sItemKey)
		{
			if (!NewItem(sParentKey, sItemType, sItemKey, true))
				return false;
			Application.DataConn.SqlExec(Application.SqlCommand("INSERT INTO DORNENO_USER (USER_KEY, ITEM_KEY) VALUES ({0}, {1})", sItemKey, sItemKey));
			return true;
		}
	}

	/// <summary>
	/// A container of the administration. Besides items it holds rows of other tables, by their
	/// key (ADMINCONTREL).
	/// </summary>
	public class OGaltaNiaAdminContainer : GaltaNiaContainer, IGaltaNiaAdminContainer
	{
		public OGaltaNiaAdminContainer(string sItemKey, App app) : base(sItemKey, app) { }
		public OGaltaNiaAdminContainer() { }

		/// <summary>Places the row sKey of the table sTable in this container, out of any other.</summary>
		public void AddNonItemToContainer(string sKey, string sTable)
		{
			Application.DataConn.SqlExec(Application.SqlCommand("DELETE FROM ADMINCONTREL WHERE REL_KEY = {0}", sKey));
			Application.DataConn.SqlExec(Application.SqlCommand("INSERT INTO ADMINCONTREL (REL_KEY, CONTAINER_KEY, REL_TABLE) VALUES ({0}, {1}, {2})", sKey, ItemKey, sTable));
		}
	}

	/// <summary>
	/// The container of the items a user used last: its children of the relation type
	/// RECENTITEM, in the order of the relation's SEQUENCE.
	/// </summary>
	public class OGaltaNiaRecentContainer : GaltaNiaContainer, IGaltaNiaRecentContainer
	{
		private List<IGaltaNiaRecentItem> m_lstRecentItems;

		public OGaltaNiaRecentContainer(string sItemKey, App app) : base(sItemKey, app) { }
		public OGaltaNiaRecentContainer() { }

		/// <summary>The recent items, newest (position 1) first; read once.</summary>
		public List<IGaltaNiaRecentItem> RecentItems
		{
			get
			{
				if (m_lstRecentItems == null)
				{
					List<IGaltaNiaRecentItem> lstItems = new List<IGaltaNiaRecentItem>();
					DataSet ds = new DataSet();
					Application.DataConn.SqlQuery(Application.SqlCommand("SELECT CHILD_KEY, CHILD_TYPE, SEQUENCE FROM ITEMREL WHERE PARENT_KEY = {0} AND RELTYPE_KEY = 'RECENTITEM'"
						+ " AND ITEMREL_DELETED IS NULL ORDER BY SEQUENCE", ItemKey), ds, "ITEMREL");
					foreach (DataRow dr in ds.Tables[0].Rows)
					{
						IGaltaNiaRecentItem diRecent = GetIGaltaNiaFromKey(DornenoGlobal.ConvertNullAndTrim(dr["CHILD_KEY"]), Application, "RECENTITEM") as IGaltaNiaRecentItem;
						diRecent.ItemType = DornenoGlobal.ConvertNullAndTrim(dr["CHILD_TYPE"]);
						diRecent.Position = DornenoGlobal.ConvertNullToInt32(dr["SEQUENCE"]);
						lstItems.Add(diRecent);
					}
					m_lstRecentItems = lstItems;
				}
				return m_lstRecentItems;
			}
		}

		public override void Reset()
		{
			base.Reset();
			m_lstRecentItems = null;
		}
	}
}

namespace Dorneno.GaltaNia
{
	/// <summary>A mailbox item (MAILBOX).</summary>
	public class OGaltaNiaMailBox : GaltaNia
	{
		public OGaltaNiaMailBox(string sItemKey, App app) : base(sItemKey, app) { }
		public OGaltaNiaMailBox() { }
	}
}
