using System.Collections.Generic;

namespace Dorneno.GaltaNia
{
	/// <summary>The metadata item of a book (OGaltaNiaBookData).</summary>
	public interface IGaltaNiaBookData : IGaltaNia
	{
		/// <summary>The book the data is of; set before NewItem, which links the two (CONTBOOKDATA).</summary>
		IGaltaNiaContainer MetaDataContainerItem { get; set; }
	}

	/// <summary>A check of a checklist (OGaltaNiaCheck).</summary>
	public interface IGaltaNiaCheck : IGaltaNia
	{
	}

	/// <summary>A text block that templates take in by name (OGaltaNiaTemplateBlock).</summary>
	public interface IGaltaNiaTemplateBlock : IGaltaNia
	{
		string BlockName { get; set; }
		string BlockContent { get; set; }

		string ParseBlockWithRow(System.Data.DataRow drMergeData);
	}

	/// <summary>A user role (OGaltaNiaUserRole).</summary>
	public interface IGaltaNiaUserRole : IGaltaNia
	{
	}

	/// <summary>An action of a workflow or activity (OGaltaNiaAction).</summary>
	public interface IGaltaNiaAction : IGaltaNia
	{
		/// <summary>The term of the action in days.</summary>
		double DueTerm { get; }
	}

	/// <summary>A decision, in a decision book (OGaltaNiaDecision).</summary>
	public interface IGaltaNiaDecision : IGaltaNia
	{
	}

	/// <summary>An item in the list of items a user used last (OGaltaNiaRecentItem).</summary>
	public interface IGaltaNiaRecentItem : IGaltaNia
	{
		/// <summary>The place in the list, 1 for the newest.</summary>
		int Position { get; set; }
	}

	/// <summary>The container of a user's recent items (OGaltaNiaRecentContainer).</summary>
	public interface IGaltaNiaRecentContainer : IGaltaNiaContainer
	{
		/// <summary>The recent items, newest first.</summary>
		List<IGaltaNiaRecentItem> RecentItems { get; }
	}

	/// <summary>A container of the administration, which can also hold rows that are no items (OGaltaNiaAdminContainer).</summary>
	public interface IGaltaNiaAdminContainer : IGaltaNiaContainer
	{
		void AddNonItemToContainer(string sKey, string sTable);
	}

	/// <summary>A disposal (destruction) list (OGaltaNiaDestructionList).</summary>
	public interface IGaltaNiaDestructionList : IGaltaNia
	{
	}

	/// <summary>A workflow step that waits until its main item reaches a status.</summary>
	public interface IGaltaNiaWaitPointLinkInstance : IGaltaNiaWFLinkInstance
	{
		bool WaitCompleted();
	}

	/// <summary>The status of a disposal list (NUM1 of the list).</summary>
	public enum ListStatus { NotProcessed = 0, Confirmed = 1, Authenticated = 2, Destroied = 3 }

	/// <summary>How a disposal list was approved (NUM2 of the list).</summary>
	public enum ApprovalMethod { Nothing = 0, Approved = 1, NotApproved = 2, DigitalSignature = 3, UserName = 4 }

	/// <summary>The progress of a disposal list job, in percent, with a text.</summary>
	public delegate void DestructionListProgressChange(int iProgress, string sStatus);

	/// <summary>Whether an action only notifies or is a step of the protocol of a workflow (NUM3 of the action).</summary>
	public enum ActionExecutionType { None = 0, Notification = 1, Protocol = 2 }
}
