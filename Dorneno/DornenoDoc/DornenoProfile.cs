using System.Collections;

namespace Dorneno.DornenoDoc
{
	/// <summary>
	/// The fields of a form or list profile, each a DornenoField.
	/// </summary>
	public class DornenoProfile
	{
		public enum ProfileType { NONE, Form, FormProfile = Form, ItemView, VERTICAL, List, ListFields = List }

		public enum LinkedProfileItemType { None }

		public enum ValidateItemFormat { Text, Html }
	}
}
