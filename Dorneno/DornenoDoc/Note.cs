using System;
using System.Collections.Generic;
using System.Web;
using Dorneno.DornenoApp;
using Dorneno.DornenoApp.Db;
using Dorneno.GaltaNia;

namespace Dorneno.DornenoDoc
{
	/// <summary>A note of an item: who wrote it when, and its text.</summary>
	public class Note
	{
		public enum enNoteType { UserNoteEntered, ResultRemark, ManualDecisionRemark }

		public Guid Key { get; set; }
		public DateTime Date { get; set; }
		public string UserName { get; set; }
		public string Text { get; set; }
		public enNoteType NoteType { get; set; }

		/// <summary>
		/// Writes an audit record of this note (added, changed, deleted) on the item.
		/// </summary>
		public void Audit(IGaltaNia item, App.AuditType auditType)
		{
			item.Application.AuditRecord("ITEM", item.ItemKey, auditType, string.Empty, Index.None,
				"<Note key=\"" + Key.ToString() + "\" type=\"" + NoteType.ToString() + "\">" + HttpUtility.HtmlEncode(Text ?? string.Empty) + "</Note>");
		}
	}

	/// <summary>
	/// Orders notes newest first.
	/// </summary>
	public class SortNotesByDatesDesc : IComparer<Note>
	{
		public int Compare(Note x, Note y)
		{
			if (x == null || y == null)
				return x == null ? (y == null ? 0 : 1) : -1;
			return y.Date.CompareTo(x.Date);
		}
	}
}
