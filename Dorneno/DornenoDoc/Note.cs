using System;

namespace Dorneno.DornenoDoc
{
	/// <summary>A note of an item: who wrote it when, and its text.</summary>
	public class Note
	{
		public enum enNoteType { UserNoteEntered, ResultRemark, ManualDecisionRemark }
	}
}
