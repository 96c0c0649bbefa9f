namespace Dorneno.DornenoApp
{
	/// <summary>Workflow look-ups of an App.</summary>
	public class WorkFlow
	{
		public enum DefaultWorklowASyncSettings { None }

		public enum WorkflowLinkError { NoError }
	}
}
