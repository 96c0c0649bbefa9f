using System.IO;

namespace Dorneno.DornenoNetwork.Mime
{
	/// <summary>
	/// One file of a message: its name and data, read when the attachment is made. An
	/// attachment with a CID is an inline part that the HTML body shows through "cid:".
	/// </summary>
	public class Attachment
	{
		/// <summary>Reads the file at sPath.</summary>
		public Attachment(string sPath) : this(sPath, File.ReadAllBytes(sPath))
		{
		}

		/// <summary>Reads the stream to its end, so the file behind it may go right after.</summary>
		public Attachment(string sName, Stream stream)
		{
			using (MemoryStream ms = new MemoryStream())
			{
				stream.CopyTo(ms);
				FileData = ms.ToArray();
			}
			SetName(sName);
		}

		public Attachment(string sName, byte[] data)
		{
			FileData = data;
			SetName(sName);
		}

		/// <summary>The content id of an inline part; empty for a plain attachment.</summary>
		public string CID { get; set; } = string.Empty;

		/// <summary>The file name without its folder.</summary>
		public string FileName { get; private set; }

		public byte[] FileData { get; private set; }

		/// <summary>The name or path the attachment was made from.</summary>
		public string OriginalFile { get; private set; }

		private void SetName(string sName)
		{
			OriginalFile = sName;
			FileName = Path.GetFileName(sName);
		}
	}
}
