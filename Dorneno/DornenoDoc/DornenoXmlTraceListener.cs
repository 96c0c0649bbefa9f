using System.Diagnostics;
using System.IO;

namespace Dorneno.DornenoDoc
{
	/// <summary>
	/// A trace listener that writes the trace of a program as XML trace events to the file
	/// sName.xml in the folder sDirectory (appended to when it exists).
	/// </summary>
	public class DornenoXmlTraceListener : XmlWriterTraceListener
	{
		public DornenoXmlTraceListener(string sName, string sDirectory)
			: base(Path.Combine(sDirectory, sName + ".xml"), sName)
		{
		}
	}
}
