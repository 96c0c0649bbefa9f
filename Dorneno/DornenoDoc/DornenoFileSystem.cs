/*
 * Passes file and folder calls straight to System.IO's static File and Directory methods through
 * instance objects, so callers such as DornenoGlobal.FileSystem reach them through one shared
 * object.
 */
using System;
using System.IO;

namespace Dorneno.DornenoDoc
{
	/// <summary>
	/// The file functions of DornenoGlobal.FileSystem: System.IO's, reached through one object.
	/// </summary>
	public class DornenoFileSystem
	{
		/// <summary>
		/// Both function objects are made once with the instance and can't be replaced.
		/// </summary>
		public FileFunctions File { get; } = new FileFunctions();
		public DirectoryFunctions Directory { get; } = new DirectoryFunctions();

		public class FileFunctions
		{
			/// <summary>
			/// The stream comes from System.IO.File.Open typed as Stream; the caller owns it and
			/// must dispose it.
			/// </summary>
			public Stream Open(string sPath, FileMode mode, FileAccess access, FileShare share) { return System.IO.File.Open(sPath, mode, access, share); }
			public Stream OpenRead(string sPath) { return System.IO.File.OpenRead(sPath); }
			public Stream Create(string sPath) { return System.IO.File.Create(sPath); }
			public bool Exists(string sPath) { return System.IO.File.Exists(sPath); }
			public void Delete(string sPath) { System.IO.File.Delete(sPath); }
			public void Move(string sFrom, string sTo) { System.IO.File.Move(sFrom, sTo); }
			/// <summary>
			/// UTC times don't shift with the local time zone or daylight saving.
			/// </summary>
			public DateTime GetLastWriteTimeUtc(string sPath) { return System.IO.File.GetLastWriteTimeUtc(sPath); }
			public void SetLastWriteTimeUtc(string sPath, DateTime dt) { System.IO.File.SetLastWriteTimeUtc(sPath, dt); }
		}

		public class DirectoryFunctions
		{
			public bool Exists(string sPath) { return System.IO.Directory.Exists(sPath); }
		}
	}
}
