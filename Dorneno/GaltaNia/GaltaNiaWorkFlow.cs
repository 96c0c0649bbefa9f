using System;
using System.Data;
using System.Diagnostics;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;

namespace Dorneno.GaltaNia
{
	/// <summary>
	/// A workflow definition (WORKFLOW item). Its steps are its WORKFLOWLINK children (WFLINK); a
	/// running copy for a main item is a workflow instance below it.
	/// </summary>
	public class GaltaNiaWorkFlow : GaltaNia, IGaltaNiaWorkFlow
	{
		public GaltaNiaWorkFlow(string sItemKey, App app) : base(sItemKey, app) { }
		public GaltaNiaWorkFlow() { }

		/// <summary>The name of the workflow (TEXT1).</summary>
		public string WorkflowName
		{
			get { return Exists ? DornenoGlobal.ConvertNullAndTrim(ItemDataRow["TEXT1"]) : string.Empty; }
		}

		/// <summary>Whether the user may use the workflow: it may be viewed.</summary>
		public bool HasWorkflowRights
		{
			get { return Exists && Rights != null && Rights.MayView; }
		}

		/// <summary>The workflow item is deleted (it exists only as a deleted row).</summary>
		public bool IsWorkflowDeleted
		{
			get { return !Exists && ExistsOrDeleted; }
		}

		public IGaltaNiaWFInstance AddInstanceToItem(IGaltaNia diMainItem)
		{
			WorkFlow.WorkflowLinkError error;
			return AddInstanceToItem(diMainItem, out error, WorkFlow.DefaultWorklowASyncSettings.None);
		}

		/// <summary>
		/// Starts this workflow for diMainItem: creates a workflow instance below the workflow,
		/// links it to the workflow (WFORIGINAL) and to the main item (relation type main item
		/// type + "WF"), and gives it a copy of each step of the workflow (WFINSTANCELINK, below
		/// the step copied by WFLINKORIGINAL).
		/// Null when the workflow or the main item doesn't exist. The instance is made at once,
		/// whatever eASyncSetting says.
		/// </summary>
		public IGaltaNiaWFInstance AddInstanceToItem(IGaltaNia diMainItem, out WorkFlow.WorkflowLinkError eLinkError, WorkFlow.DefaultWorklowASyncSettings eASyncSetting)
		{
			eLinkError = WorkFlow.WorkflowLinkError.NoError;
			try
			{
				if (diMainItem == null || !diMainItem.Exists || !Exists)
					return null;

				GaltaNiaWFInstance instance = new GaltaNiaWFInstance(diMainItem.ItemKey, diMainItem.ItemType, Application);
				if (!instance.NewItem(ItemKey, "WORKFLOWINSTANCE"))
					return null;
				instance.MainItem = diMainItem;
				instance.CopyFieldsFromSource(this);
				instance.LinkItemByKey(ItemKey, "WFORIGINAL", true, -1, false, "WORKFLOW");
				diMainItem.LinkItemByKey(instance.ItemKey, diMainItem.ItemType + "WF", false, -1, false, "WORKFLOWINSTANCE");

				string[] asStepKeys = GetRelItemKeys("WORKFLOWLINK", "WFLINK", true);
				if (asStepKeys != null)
				{
					foreach (string sStepKey in asStepKeys)
					{
						IGaltaNia diStep = GetIGaltaNiaFromKey(sStepKey, Application, "WORKFLOWLINK");
						IGaltaNia diLinkInstance = GetIGaltaNiaFromType("WORKFLOWLINKINSTANCE");
						diLinkInstance.Application = Application;
						if (!diLinkInstance.NewItem(instance.ItemKey, "WORKFLOWLINKINSTANCE"))
							continue;
						diLinkInstance.CopyFieldsFromSource(diStep);
						instance.LinkItemByKey(diLinkInstance.ItemKey, "WFINSTANCELINK", false, -1, false, "WORKFLOWLINKINSTANCE");
						diLinkInstance.LinkItemByKey(sStepKey, "WFLINKORIGINAL", true, -1, false, "WORKFLOWLINK");
					}
				}
				return instance;
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex);
			}
			return null;
		}
	}
}
