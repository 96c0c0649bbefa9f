using System.Xml;
using Dorneno.GaltaNia;

namespace Dorneno.DornenoDoc
{
	/// <summary>What a server-side file generator asks the program to do next.</summary>
	public enum FileGenerationType
	{
		/// <summary>The generation failed; Result holds the error.</summary>
		Error,
		/// <summary>Open the URL in Result.</summary>
		OpenBrowserWithoutLocation,
		/// <summary>Open the progress window for the generated file at Result.</summary>
		OpenBrowserWithLocation
	}

	/// <summary>The answer of a server-side file generator.</summary>
	public class FileGenerationResult
	{
		public FileGenerationType FileGenerationType { get; set; }
		public string Result { get; set; }
	}

	/// <summary>
	/// A server-side file generator: makes the file of a blob from a template and the merge data.
	/// </summary>
	public interface IDornenoFileGenerator
	{
		FileGenerationResult StartFileGeneration(IGaltaNiaBlob blob, IGaltaNiaTemplate template, XmlDocument dataSource);
	}
}
