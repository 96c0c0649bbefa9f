/*
 * Gives a test a uniquely named temp folder, created on construction, filled by File and deleted
 * recursively on Dispose.
 */
using System;
using System.IO;

namespace Dorneno.Tests
{
	/// <summary>A fresh folder under the temp path, removed again after the test.</summary>
	public sealed class TempFolder : IDisposable
	{
		public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "dorneno-test-" + Guid.NewGuid().ToString("N"));

		public TempFolder() { Directory.CreateDirectory(Path); }

		public string File(string sName, string sText = "")
		{
			string sFile = System.IO.Path.Combine(Path, sName);
			// Creates subfolders named in sName first, so nested names work.
			Directory.CreateDirectory(System.IO.Path.GetDirectoryName(sFile));
			System.IO.File.WriteAllText(sFile, sText);
			return sFile;
		}

		/// <summary>
		/// An IOException on cleanup is ignored instead of failing the test.
		/// </summary>
		public void Dispose() { try { Directory.Delete(Path, true); } catch (IOException) { } }
	}
}
