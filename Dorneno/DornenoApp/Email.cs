namespace Dorneno.DornenoApp
{
	/// <summary>E-mail of an App: the SMTP settings and sending.</summary>
	public class Email
	{
		/// <summary>What to send.</summary>
		public class SendEmailParameter
		{
		}
	}
}
