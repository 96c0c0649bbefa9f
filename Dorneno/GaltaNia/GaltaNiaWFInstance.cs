using System;
using System.Collections;
using System.Data;
using System.Diagnostics;
using Dorneno.DornenoApp;
using Dorneno.DornenoApp.Db;
using Dorneno.DornenoDoc;
using Dorneno.GaltaNias;

namespace Dorneno.GaltaNia
{
	/// <summary>
	/// A workflow instance: a WORKFLOWINSTANCE item below its workflow, linked to the main item it
	/// runs for (relation type main item type + "WF") and to its steps, the workflow link
	/// instances (WFINSTANCELINK).
	/// </summary>
	public class GaltaNiaWFInstance : GaltaNia, IGaltaNiaWFInstance
	{
		private string m_sMainItemKey = string.Empty;
		private string m_sMainItemType = string.Empty;
		private IGaltaNia m_diMainItem;

		public GaltaNiaWFInstance(string sItemKey, App app) : base(sItemKey, app) { }

		/// <summary>An instance object, without key yet, for workflows of the main item sMainItemKey.</summary>
		public GaltaNiaWFInstance(string sMainItemKey, string sMainItemType, App app) : base(string.Empty, app)
		{
			m_sMainItemKey = sMainItemKey ?? string.Empty;
			m_sMainItemType = sMainItemType ?? string.Empty;
		}

		public GaltaNiaWFInstance() { }

		/// <summary>
		/// The key of the main item; when not set, the parent of the live relation of type main
		/// item type + "WF" to this instance.
		/// </summary>
		public string MainItemKey
		{
			get
			{
				if (m_sMainItemKey.Length == 0 && ItemKey.Length > 0 && Application != null)
				{
					IElsaRio db = Application.DataConn;
					DataSet dsRels = new DataSet();
					db.SqlQuery(KeyCommand(db, "SELECT PARENT_KEY, PARENT_TYPE, RELTYPE_KEY FROM ITEMREL WHERE CHILD_KEY={0}" +
						" AND CHILD_TYPE='WORKFLOWINSTANCE' AND ITEMREL_DELETED IS NULL", ItemKey), dsRels, "ITEMREL");
					foreach (DataRow drRel in dsRels.Tables[0].Rows)
					{
						string sParentType = DornenoGlobal.ConvertNullAndTrim(drRel["PARENT_TYPE"]);
						if (string.Compare(DornenoGlobal.ConvertNullAndTrim(drRel["RELTYPE_KEY"]), sParentType + "WF", true) == 0)
						{
							m_sMainItemKey = DornenoGlobal.ConvertNullAndTrim(drRel["PARENT_KEY"]);
							m_sMainItemType = sParentType;
							break;
						}
					}
				}
				return m_sMainItemKey;
			}
			set
			{
				m_sMainItemKey = value ?? string.Empty;
				m_diMainItem = null;
			}
		}

		/// <summary>The main item the instance runs for.</summary>
		public IGaltaNia MainItem
		{
			get
			{
				if (m_diMainItem == null && MainItemKey.Length > 0)
					m_diMainItem = GetIGaltaNiaFromExpiringCache(MainItemKey, Application, m_sMainItemType);
				return m_diMainItem;
			}
			set
			{
				m_diMainItem = value;
				m_sMainItemKey = value == null ? string.Empty : value.ItemKey;
				m_sMainItemType = value == null ? string.Empty : value.ItemType;
			}
		}

		/// <summary>The book of the main item.</summary>
		public string MainItemBookKey
		{
			get { return MainItem == null ? string.Empty : MainItem.ParentItem; }
		}

		/// <summary>
		/// Recalculates and commits the math macros of the steps of this instance, for its main
		/// item. With bDoNotifications, each step that changed raises an UPDATE item event.
		/// </summary>
		public void UpdateMacroForWFLinkInstances(bool bDoNotifications)
		{
			try
			{
				string[] asLinkKeys = GetRelItemKeys("WORKFLOWLINKINSTANCE", "WFINSTANCELINK", true);
				if (asLinkKeys == null)
					return;
				foreach (string sLinkKey in asLinkKeys)
				{
					IGaltaNia diLink = GetIGaltaNiaFromExpiringCache(sLinkKey, Application, "WORKFLOWLINKINSTANCE");
					IGaltaNiaWFLinkInstance diLinkInstance = diLink as IGaltaNiaWFLinkInstance;
					if (diLinkInstance != null && MainItem != null)
						diLinkInstance.MainItem = MainItem;
					diLink.DisplayContext["MainItemKey"] = MainItemKey;
					RecalcLinkInstance(diLink, bDoNotifications);
				}
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex);
			}
		}

		/// <summary>
		/// Sets and commits the due date (DATE2) of the instance: its start (DATE1) plus its term
		/// in days (NUM1) and the days its main item is postponed; no due date without a start.
		/// </summary>
		public void CalculateDueDate()
		{
			DateTime dtStart = DornenoGlobal.ConvertNullToDate(ItemDataRow["DATE1"]);
			if (dtStart == DateTime.MinValue)
				ItemDataRow["DATE2"] = DBNull.Value;
			else
				ItemDataRow["DATE2"] = dtStart.AddDays(DornenoGlobal.ConvertNullToInt32(ItemDataRow["NUM1"]) + Application.WorkFlow.GetActivePostponementTerm(MainItemKey));
			Commit();
		}

		private void RecalcLinkInstance(IGaltaNia diLink, bool bDoNotifications)
		{
			ArrayList oFields, oValues;
			if (((OGaltaNia)diLink).RecalcAndCommitMathMacros(false, out oFields, out oValues) && bDoNotifications)
				Application.ItemEvent("UPDATE", diLink);
		}
	}

	/// <summary>
	/// The workflow instance of a document in a decision-making book: the manual workflow, for the
	/// document and for each of its decision chapters.
	/// </summary>
	public class DecisionMakingWFInstance : GaltaNiaWFInstance
	{
		public DecisionMakingWFInstance(string sItemKey, App app) : base(sItemKey, app) { }
		public DecisionMakingWFInstance() { }

		/// <summary>
		/// Adds an instance of the manual workflow to the document and to each of its decision
		/// chapters (DOCUMENTCHAPTER) that has none yet. The manual workflow is the WORKFLOW item
		/// DORNENOMANUALWORKFLOW, the key the item class checks for.
		/// </summary>
		public void LinkManualWFandChapters(IGaltaNia diDocument)
		{
			try
			{
				if (diDocument == null)
					return;
				IElsaRio db = Application.DataConn;
				string sManualWorkflowKey = db.SqlFirstString(db.CreateCommand(
					"SELECT ITEM_KEY FROM ITEM WHERE ITEMTYPE_KEY='WORKFLOW' AND ITEM_KEY = " + db.FormatParam("Key") + " AND ITEM_DELETED IS NULL",
					new CommandParameter { ParameterName = "Key", Value = "DORNENOMANUALWORKFLOW", DataType = DbDataType.String }));
				if (sManualWorkflowKey.Length == 0)
					return;
				GaltaNiaWorkFlow oWorkflow = new GaltaNiaWorkFlow(sManualWorkflowKey, Application);
				oWorkflow.AddInstanceToItem(diDocument);
				string[] asChapterKeys = diDocument.GetRelItemKeys("DECISIONCHAPTER", "DOCUMENTCHAPTER", true, string.Empty);
				if (asChapterKeys == null)
					return;
				foreach (string sChapterKey in asChapterKeys)
				{
					OGaltaNia chapter = (OGaltaNia)GetIGaltaNiaFromKey(sChapterKey, Application, "DECISIONCHAPTER");
					if (chapter.Exists && !chapter.HasWorkflow())
						oWorkflow.AddInstanceToItem(chapter);
				}
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex);
			}
		}
	}
}
