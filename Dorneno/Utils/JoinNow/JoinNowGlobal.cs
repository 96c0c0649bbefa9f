using System.Web;
using Dorneno.DornenoApp;
using Dorneno.GaltaNia;
using JoinNow.Entities;

namespace JoinNow.Entities
{
	/// <summary>The steps of the JoinNow web pages.</summary>
	public enum JoinNowStep { BookSelection, RecentBooks, CurrentBook, CaseDocuments }

	/// <summary>A move from one JoinNow step to another, e.g. from the recent books to a book.</summary>
	public class JoinNowStepChangedArgs
	{
		public string BookKey { get; set; }
		public JoinNowStep NewStep { get; set; }
		public JoinNowStep PreviousStep { get; set; }
		public string Action { get; set; }
	}

	/// <summary>What the JoinNow page needs to start a new item in a book.</summary>
	public class JoinNowNewItemData
	{
		public string Itemkey { get; set; }
		public string TaskId { get; set; }
		public string ItemType { get; set; }
		public string Title { get; set; }
		public string PreviousStep { get; set; }
	}
}

namespace Dorneno.Utils.JoinNow
{
	/// <summary>The links and scripts of the JoinNow web pages.</summary>
	public static class JoinNowGlobal
	{
		/// <summary>The page of a case with its linked documents.</summary>
		public static string GetCaseLinkedDocumentsUrl(IGaltaNiaFolder diFolder, App app)
		{
			return "JoinNow.aspx?step=" + JoinNowStep.CaseDocuments + "&itemkey=" + HttpUtility.UrlEncode(diFolder.ItemKey);
		}

		/// <summary>The step change as a JSON object, for the script function ShowJoinNowStep.</summary>
		public static string GetJoinNowStepChangeJSON(JoinNowStepChangedArgs args)
		{
			return "{" + Pair("BookKey", args.BookKey) + "," + Pair("NewStep", args.NewStep.ToString()) + "," + Pair("PreviousStep", args.PreviousStep.ToString())
				+ "," + Pair("Action", args.Action) + "}";
		}

		/// <summary>The script that opens the form of a new item in a book.</summary>
		public static string GetNewItemScript(JoinNowNewItemData data)
		{
			return "javascript:JoinNowNewItem({" + Pair("Itemkey", data.Itemkey) + "," + Pair("TaskId", data.TaskId) + "," + Pair("ItemType", data.ItemType)
				+ "," + Pair("Title", data.Title) + "," + Pair("PreviousStep", data.PreviousStep) + "});";
		}

		private static string Pair(string sName, string sValue)
		{
			return "\"" + sName + "\":\"" + HttpUtility.JavaScriptStringEncode(sValue ?? string.Empty) + "\"";
		}
	}
}
