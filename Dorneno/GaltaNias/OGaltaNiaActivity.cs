using System;
using System.Diagnostics;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Dorneno.GaltaNia;

namespace Dorneno.GaltaNias
{
	/// <summary>
	/// An activity item: a task of a workflow, whose fields default to macros of the workflow.
	/// </summary>
	public class OGaltaNiaActivity : OGaltaNia, IGaltaNiaActivity
	{
		public OGaltaNiaActivity(string sItemKey, App app) : base(sItemKey, app) { }
		public OGaltaNiaActivity() { }

		/// <summary>
		/// Evaluates again the default macros of the activity's form fields into its row; Commit
		/// stores what changed.
		/// </summary>
		public void EvaluateMacros()
		{
			try
			{
				if (!Exists || FormFields == null)
					return;
				DornenoMacro macro = new DornenoMacro(Application);
				foreach (DornenoField dfField in FormFields)
				{
					if (dfField.DefaultIsMacro)
						macro.EvalDefaultMacro(dfField, this, false);
				}
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex);
			}
		}
	}
}
