using System;
using System.IO;
using Dorneno.DornenoApp;

namespace Dorneno.DornenoDoc
{
	/// <summary>
	/// Stand-in for the text extraction of Windows (IFilter, COM): only plain text files are
	/// read (their text as it is); other files give no text.
	/// </summary>
	public class DornenoIFilter
	{
		private static readonly string[] TextExtensions = { ".txt", ".csv", ".xml", ".htm", ".html" };

		/// <summary>True when the text of the file can be extracted.</summary>
		public bool IsParseable(string sPath)
		{
			return Array.IndexOf(TextExtensions, Path.GetExtension(sPath).ToLower()) >= 0;
		}

		/// <summary>The text of the file.</summary>
		public string Extract(string sPath)
		{
			return IsParseable(sPath) ? File.ReadAllText(sPath) : string.Empty;
		}

		/// <summary>The text of a file of an unknown kind (through outside filters); none here.</summary>
		public string ExtractXFilter(App app, string sPath)
		{
			return string.Empty;
		}
	}
}
