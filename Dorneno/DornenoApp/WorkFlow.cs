using System;
using System.Data;
using Dorneno.DornenoDoc;
using Dorneno.GaltaNia;

namespace Dorneno.DornenoApp
{
	/// <summary>
	/// Workflow look-ups of an App. A main item has its workflow instances (WORKFLOWINSTANCE
	/// items) as children of the relation type ITEMTYPEWF; an instance stands under the workflow
	/// it was made from (IT_PARENT_KEY), and BOL3 marks it finished. A new version of a
	/// workflow is the child of the version it replaces by the relation type WORKFLOWVERSION.
	/// </summary>
	public class WorkFlow
	{
		/// <summary>How a default workflow runs (NUM2 of a DEFAULTWORKFLOWSETTING): 1 asynchronously, 2 not.</summary>
		public enum DefaultWorklowASyncSettings { None = 0, Async = 1, Sync = 2 }

		public enum WorkflowLinkError { NoError }

		/// <summary>
		/// To whom a workflow step is forwarded (FORWARDTYPE in a display context; 0: to a user):
		/// to a role, or to one user who has the role.
		/// </summary>
		public enum ForwardType { ForwardToRole = 1, ForwardToUserHavingRole = 2 }

		private readonly App m_App;

		public WorkFlow(App app)
		{
			m_App = app;
		}

		/// <summary>
		/// A workflow status (the MARK of a step, a value of ACTSTATUSTBL) in sLanguage: the
		/// status texts are the strings of type WFSTATUS, so the string whose text in any language
		/// is the status gives its text in sLanguage. The status itself when no string has it.
		/// </summary>
		public string TranslateStatus(string sStatus, string sLanguage)
		{
			if (string.IsNullOrEmpty(sStatus))
				return string.Empty;
			string sKey = m_App.DataConn.SqlFirstString(m_App.SqlCommand("SELECT STRING_KEY FROM DORNENO_STRING WHERE STRING_TYPE = 'WFSTATUS' AND UPPER(DESCRIPTION) = {0}", sStatus.Trim().ToUpper()));
			if (sKey.Length == 0)
				return sStatus;
			string sText = m_App.GetDornenoString(sKey, sLanguage, "WFSTATUS");
			return sText.Length > 0 ? sText : sStatus;
		}

		/// <summary>The days of the running postponements of the main item (WORKFLOW_POSTPONEMENT rows not ended).</summary>
		public int GetActivePostponementTerm(string sMainItemKey)
		{
			return m_App.DataConn.SqlFirstNum(m_App.SqlCommand("SELECT SUM(POSTPONED_DAYS) FROM WORKFLOW_POSTPONEMENT WHERE ITEM_KEY = {0} AND POSTPONE_END IS NULL", sMainItemKey));
		}

		/// <summary>The key of the workflow a workflow instance was made from; empty when none.</summary>
		public string GetWorkflowOriginal(string sWorkflowInstanceKey)
		{
			return m_App.DataConn.SqlFirstString(m_App.SqlCommand("SELECT IT_PARENT_KEY FROM ITEM WHERE ITEM_KEY = {0}", sWorkflowInstanceKey));
		}

		/// <summary>The latest version of a workflow: the newest live workflow that replaces it, step by step.</summary>
		public string GetLatestWorkflowFromArchived(string sWorkflowKey)
		{
			string sLatest = sWorkflowKey;
			// A version replaces one other; the count bounds the walk should the data hold a ring.
			for (int i = 0; i < 1000; i++)
			{
				string sNext = m_App.DataConn.SqlFirstString(m_App.SqlCommand("SELECT R.CHILD_KEY FROM ITEMREL R, ITEM I WHERE R.PARENT_KEY = {0} AND R.RELTYPE_KEY = 'WORKFLOWVERSION' AND R.ITEMREL_DELETED IS NULL"
					+ " AND I.ITEM_KEY = R.CHILD_KEY AND I.ITEM_DELETED IS NULL", sLatest));
				if (sNext.Length == 0)
					break;
				sLatest = sNext;
			}
			return sLatest;
		}

		/// <summary>True when the item has a live link to a workflow instance that is not finished.</summary>
		public bool HasActiveWorkflowLinks(string sItemKey)
		{
			return m_App.DataConn.SqlFirstNum(m_App.SqlCommand("SELECT COUNT(*) FROM ITEMREL R, ITEM I WHERE R.PARENT_KEY = {0} AND R.CHILD_TYPE = 'WORKFLOWINSTANCE' AND R.ITEMREL_DELETED IS NULL"
				+ " AND I.ITEM_KEY = R.CHILD_KEY AND I.ITEM_DELETED IS NULL AND (I.BOL3 IS NULL OR I.BOL3 <> '1')", sItemKey)) > 0;
		}

		/// <summary>Unlinks the workflow instances of a main item (relation type ITEMTYPEWF).</summary>
		public void UnlinkWorkflowsFromMainItem(IGaltaNia mainItem)
		{
			string sRelType = mainItem.ItemType + "WF";
			DataSet ds = new DataSet();
			m_App.DataConn.SqlQuery(m_App.SqlCommand("SELECT CHILD_KEY FROM ITEMREL WHERE PARENT_KEY = {0} AND CHILD_TYPE = 'WORKFLOWINSTANCE' AND RELTYPE_KEY = {1} AND ITEMREL_DELETED IS NULL",
				mainItem.ItemKey, sRelType), ds, "ITEMREL");
			if (ds.Tables.Count == 0)
				return;
			foreach (DataRow dr in ds.Tables[0].Rows)
				mainItem.UnlinkItemByKey(DornenoGlobal.ConvertNullAndTrim(dr["CHILD_KEY"]), sRelType, false);
		}

		/// <summary>
		/// A value of a table (sTableKey) was renamed from sOldValue to sNewValue: the decisions
		/// (DECISION items) on that table that decide on the old value decide on the new one.
		/// A decision names its table in TEXT1 and its value in TEXT2.
		/// </summary>
		public void UpdateDecisionsForChangedTableValue(string sTableKey, string sOldValue, string sNewValue)
		{
			m_App.DataConn.SqlExec(m_App.SqlCommand("UPDATE ITEM SET TEXT2 = {0} WHERE ITEMTYPE_KEY = 'DECISION' AND TEXT1 = {1} AND TEXT2 = {2} AND ITEM_DELETED IS NULL",
				sNewValue, sTableKey, sOldValue));
		}

		/// <summary>The path of the program that runs computer actions of workflows (COMPUTERACTIONPATH setting); empty when none.</summary>
		public string ComputerActionPath
		{
			get { return Config.Get("COMPUTERACTIONPATH"); }
		}

		/// <summary>The live, unfinished workflow instance of a main item; empty when none.</summary>
		public string GetWorkflowFromItem(string sItemKey)
		{
			return m_App.DataConn.SqlFirstString(m_App.SqlCommand("SELECT R.CHILD_KEY FROM ITEMREL R, ITEM I WHERE R.PARENT_KEY = {0} AND R.CHILD_TYPE = 'WORKFLOWINSTANCE' AND R.ITEMREL_DELETED IS NULL"
				+ " AND I.ITEM_KEY = R.CHILD_KEY AND I.ITEM_DELETED IS NULL AND (I.BOL3 IS NULL OR I.BOL3 <> '1') ORDER BY I.ITEM_CREATED DESC", sItemKey));
		}

		/// <summary>
		/// The steps (WORKFLOWLINKINSTANCE items, ITEM_KEY) of the unfinished workflow instances of
		/// a main item that are not handled yet.
		/// </summary>
		public DataTable GetActiveWorkflowLinkInstances(string sItemKey)
		{
			DataSet ds = new DataSet();
			m_App.DataConn.SqlQuery(m_App.SqlCommand("SELECT L.ITEM_KEY FROM ITEMREL W, ITEM I, ITEMREL R, ITEM L WHERE W.PARENT_KEY = {0} AND W.CHILD_TYPE = 'WORKFLOWINSTANCE'"
				+ " AND W.ITEMREL_DELETED IS NULL AND I.ITEM_KEY = W.CHILD_KEY AND I.ITEM_DELETED IS NULL AND (I.BOL3 IS NULL OR I.BOL3 <> '1')"
				+ " AND R.PARENT_KEY = I.ITEM_KEY AND R.RELTYPE_KEY = 'WFINSTANCELINK' AND R.ITEMREL_DELETED IS NULL AND L.ITEM_KEY = R.CHILD_KEY AND L.ITEM_DELETED IS NULL"
				+ " AND (L.PROCESSED IS NULL OR L.PROCESSED NOT IN ('J','Y','1'))", sItemKey), ds, "ITEM");
			return ds.Tables[0];
		}
	}
}
