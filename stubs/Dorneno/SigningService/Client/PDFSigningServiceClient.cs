using System;
using System.Diagnostics;
using Dorneno.DornenoApp;

namespace Dorneno.SigningService.Client.Config
{
	/// <summary>
	/// Stand-in for the client of the PDF signing service: there is no signing service here. A
	/// PDF given to sign is left as it is (a trace line says so).
	/// </summary>
	public class PDFSigningServiceClient : IDisposable
	{
		private readonly App m_App;

		public PDFSigningServiceClient(App app)
		{
			m_App = app;
		}

		/// <summary>Signs the PDF file sPdfFile in place; the stand-in does nothing.</summary>
		public void PDFSign(string sPdfFile)
		{
			if (m_App.Config.SigningServiceEnabled)
				Trace.WriteLine("PDFSigningServiceClient (stand-in): " + sPdfFile + " is not signed, no signing service.");
		}

		public void Dispose()
		{
		}
	}
}
