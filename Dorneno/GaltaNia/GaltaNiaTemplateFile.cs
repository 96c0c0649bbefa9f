// Stand-in member here (README "Stand-ins"): CreateExternalFileGenerator (server-side file generation).
using System.IO;
using Dorneno.DornenoDBFileStorage.Interfaces;
using Dorneno.DornenoDoc;
using Dorneno.GaltaNias;

namespace Dorneno.GaltaNia
{
	/// <summary>
	/// The file of a template and how files are made from it: the template is a blob, whose
	/// file is the template's file (SUBJECT2 its name).
	/// </summary>
	public partial class GaltaNiaTemplate
	{
		/// <summary>The file name of the template (SUBJECT2).</summary>
		public string TemplateFileName
		{
			get { return DornenoGlobal.ConvertNullAndTrim(ItemDataRow["SUBJECT2"]); }
		}

		/// <summary>The full path of the template's file (the file of the template as a blob).</summary>
		public string TemplateFilePath
		{
			get { return new OGaltaNiaBlob(ItemKey, Application).GetFileName(); }
		}

		/// <summary>
		/// The extension of the files made from the template: a Word template (.dot, .dotx,
		/// .dotm) makes the document kind (.doc, .docx, .docm); other templates their own kind.
		/// </summary>
		public string OutputFileExtension
		{
			get
			{
				string sExt = Path.GetExtension(TemplateFileName).ToLower();
				switch (sExt)
				{
					case ".dot": return ".doc";
					case ".dotx": return ".docx";
					case ".dotm": return ".docm";
					default: return sExt;
				}
			}
		}

		/// <summary>
		/// True when the file is merged on the user's computer (Word's mail merge: .doc, .dot, .rtf):
		/// the template is copied to the new file and the merge data is written beside it. False
		/// for other kinds, which the program merges itself (the content controls of Word Open XML).
		/// </summary>
		public bool CanUseClientMerge()
		{
			switch (Path.GetExtension(TemplateFileName).ToLower())
			{
				case ".doc": case ".dot": case ".rtf":
					return true;
				default:
					return false;
			}
		}

		/// <summary>A Word form letter (.doc, .dot), whose merge data goes to the user's merge folder as LASTMRG.DOC.</summary>
		public bool IsWVDTemplate
		{
			get
			{
				string sExt = Path.GetExtension(TemplateFileName).ToLower();
				return sExt == ".doc" || sExt == ".dot";
			}
		}

		/// <summary>A template whose fields are Office content controls (Word Open XML).</summary>
		public bool IsContentControlTemplate
		{
			get { return DornenoTemplateFile.GetInstance(Path.GetExtension(TemplateFileName), true) != null; }
		}

		/// <summary>A template filled outside the program (Config.IsExternalTemplate).</summary>
		public bool IsExternalTemplate()
		{
			return Application.Config.IsExternalTemplate(TemplateFileName);
		}

		/// <summary>The template's file in the database file storage.</summary>
		public IDbFileStorageDFile DatabaseBlob
		{
			get { return new OGaltaNiaBlob(ItemKey, Application).DatabaseBlob; }
		}

		/// <summary>
		/// The server-side generator of files of this template. Stand-in: there is no server-side
		/// file generator here, so none (the blob then reports success without a file).
		/// </summary>
		public IDornenoFileGenerator CreateExternalFileGenerator()
		{
			return null;
		}
	}
}
