/*
 * Runs DornenoFso calls on paths that start with SOAP\\, which go to the file server process, and
 * checks their effect in the server's root folder on disk. The Database collection supplies
 * TestDatabase, whose App start points DornenoFso at the FILESERVER address. The StandIn class
 * fixture starts the server process on that address once for all tests of the class. All tests
 * share one root folder, so each works in its own sub folder or under its own file names. The one
 * test that points DornenoFso at another address restores the FILESERVER address before it ends.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using BitMiracle.LibTiff.Classic;
using Dorneno.DornenoApp;
using Xunit;

namespace Dorneno.Tests
{
	/// <summary>
	/// DornenoFso on SOAP\\ paths, through the stand-in file server on the address of the FILESERVER
	/// setting, which the App start (TestDatabase) activated.
	/// </summary>
	[Collection("Database")]
	public class FileServerTests : IClassFixture<FileServerTests.StandIn>
	{
		/// <summary>
		/// The verbatim string is SOAP followed by two backslashes; what follows it is a path under
		/// the server root.
		/// </summary>
		private const string REMOTE = @"SOAP\\";
		private readonly TempFolder m_Root;

		/// <summary>
		/// Asking for TestDatabase makes sure the collection fixture, and so App.Init, exists
		/// before any test runs.
		/// </summary>
		public FileServerTests(TestDatabase db, StandIn server)
		{
			m_Root = server.Root;
		}

		[Fact]
		public void CopiesALocalFileToTheServerAndBack()
		{
			using (TempFolder tmp = new TempFolder())
			{
				DornenoFso.CopyFile(tmp.File("a.txt", "12345"), REMOTE + "copied.txt");
				// Checked on the server's disk, not through DornenoFso, so the upload itself is
				// verified.
				Assert.Equal("12345", File.ReadAllText(Path.Combine(m_Root.Path, "copied.txt")));
				string sBack = Path.Combine(tmp.Path, "back.txt");
				DornenoFso.CopyFile(REMOTE + "copied.txt", sBack);
				Assert.Equal("12345", File.ReadAllText(sBack));
			}
		}

		[Fact]
		public void ListsARemoteFolderAndItsSubFolders()
		{
			m_Root.File("list/a.txt"); m_Root.File("list/b.log"); m_Root.File("list/one/c.txt"); m_Root.File("list/two/d.txt");
			string sDir = REMOTE + "list";
			Assert.Equal(new[] { Path.Combine(sDir, "a.txt") }, DornenoFso.GetFiles(sDir, "*.txt"));
			Assert.Equal(new[] { Path.Combine(sDir, "two/d.txt") }, DornenoFso.GetFiles(sDir, @"t*\*.txt"));
			string[] aSubDirs = DornenoFso.GetDirectories(sDir);
			// Sorted because the server's folder order is not fixed.
			Array.Sort(aSubDirs);
			Assert.Equal(new[] { Path.Combine(sDir, "one"), Path.Combine(sDir, "two") }, aSubDirs);
		}

		[Fact]
		public void FileExistsSizeAndTimeStamp()
		{
			// Whole seconds only, because the time stamp travels as yyyyMMddHHmmss and any
			// fraction would be lost.
			DateTime dtStamp = new DateTime(2024, 5, 6, 7, 8, 9);
			File.SetLastWriteTime(m_Root.File("info.txt", "12345"), dtStamp);
			Assert.True(DornenoFso.FileExists(REMOTE + "info.txt"));
			Assert.False(DornenoFso.FileExists(REMOTE + "missing.txt"));
			Assert.Equal(5, DornenoFso.FileLength(REMOTE + "info.txt"));
			Assert.Equal(dtStamp, DornenoFso.GetLastWriteTime(REMOTE + "info.txt"));
		}

		[Fact]
		public void MovesAndDeletesARemoteFile()
		{
			// The target already exists with other content, so the move must replace it.
			string sSource = m_Root.File("move/a.txt", "new"), sTarget = m_Root.File("move/sub/b.txt", "old");
			DornenoFso.MoveFile(REMOTE + "move/a.txt", REMOTE + "move/sub/b.txt");
			Assert.False(File.Exists(sSource));
			Assert.Equal("new", File.ReadAllText(sTarget));
			Assert.True(DornenoFso.DeleteFile(REMOTE + "move/sub/b.txt"));
			Assert.False(File.Exists(sTarget));
		}

		[Fact]
		public void CreatesAndDeletesARemoteFolder()
		{
			// Both folder levels are made in one call.
			Assert.True(DornenoFso.CreateDirectory(REMOTE + "new/deep"));
			Assert.True(DornenoFso.DirectoryExists(REMOTE + "new/deep"));
			DornenoFso.DeleteDirectory(REMOTE + "new");
			Assert.False(DornenoFso.DirectoryExists(REMOTE + "new"));
			// The folder is gone from disk together with its sub folder, not just emptied.
			Assert.False(Directory.Exists(Path.Combine(m_Root.Path, "new")));
		}

		[Fact]
		public void ReadsAndWritesARemoteIniValue()
		{
			string sIni = m_Root.File("job.hps", "[Job]\nPages=3\n");
			Assert.Equal("3", DornenoFso.ReadIniFile(REMOTE + "job.hps", "Job", "Pages"));
			DornenoFso.WriteIniFile(REMOTE + "job.hps", "Job", "Pages", "4");
			Assert.Equal("4", DornenoFso.ReadIniFile(REMOTE + "job.hps", "Job", "Pages"));
			// The write reaches the file on the server in key=value form.
			Assert.Contains("Pages=4", File.ReadAllText(sIni));
		}

		[Fact]
		public void CopiesAFileOnTheServer()
		{
			m_Root.File("copy/a.txt", "12345");
			DornenoFso.CopyFile(REMOTE + "copy/a.txt", REMOTE + "copy/b.txt");
			Assert.Equal("12345", File.ReadAllText(Path.Combine(m_Root.Path, "copy/b.txt")));
		}

		[Fact]
		public void SetsARemoteTimeStamp()
		{
			string sFile = m_Root.File("stamp.txt");
			DateTime dtStamp = new DateTime(2024, 5, 6, 7, 8, 9);
			DornenoFso.SetLastWriteTime(REMOTE + "stamp.txt", dtStamp);
			Assert.Equal(dtStamp, File.GetLastWriteTime(sFile));
			// The round-trip format also writes the DateTime kind, so this checks that the value
			// comes back marked as UTC, not only that the instant matches.
			Assert.Equal(File.GetLastWriteTimeUtc(sFile).ToString("o"), DornenoFso.GetLastWriteTimeUtc(REMOTE + "stamp.txt").ToString("o"));
		}

		[Fact]
		public void AppendsToAFileUnderAServerTempName()
		{
			// The server makes the empty file, so it exists before anything is written to it.
			string sTemp = DornenoFso.GetServerTempFileName();
			Assert.True(DornenoFso.FileExists(sTemp));
			Assert.True(DornenoFso.WriteText(sTemp, "first "));
			// true appends to the text already there.
			Assert.True(DornenoFso.WriteText(sTemp, "second", true));
			Assert.Equal("first second", DornenoFso.ReadAllText(sTemp));
		}

		[Fact]
		public void MovesARemoteFolder()
		{
			m_Root.File("folder/a/x.txt", "x");
			Assert.True(DornenoFso.MoveDirectory(REMOTE + "folder/a", REMOTE + "folder/b"));
			Assert.Equal("x", File.ReadAllText(Path.Combine(m_Root.Path, "folder/b/x.txt")));
			Assert.False(DornenoFso.DirectoryExists(REMOTE + "folder/a"));
			using (TempFolder tmp = new TempFolder())
			{
				string sLocal = Path.GetDirectoryName(tmp.File("c/y.txt"));
				// Moving a local folder to a remote path is refused with false, and the folder
				// stays where it was.
				Assert.False(DornenoFso.MoveDirectory(sLocal, REMOTE + "c"));
				Assert.True(Directory.Exists(sLocal));
			}
		}

		[Fact]
		public void CountsTheFilesOfARemoteTree()
		{
			m_Root.File("count/a.txt"); m_Root.File("count/one/b.txt"); m_Root.File("count/two/c.txt"); m_Root.File("count/two/d.log");
			// An empty pattern counts all four files of the tree; t*\*.txt matches only two/c.txt,
			// as d.log fails the extension and one fails the folder part.
			Assert.Equal(4, DornenoFso.CountFiles(REMOTE + "count", ""));
			Assert.Equal(1, DornenoFso.CountFiles(REMOTE + "count", @"t*\*.txt"));
		}

		[Fact]
		public void ListsTheDueEmailFilesOnTheServer()
		{
			m_Root.File("outbox/mail1.txt", "ixvidex=mail1\nto=a@b.nl\n");
			// mail2 has a resendafter after the send date and is left out; mail1 has no such key
			// and is due. The result keeps the remote prefix.
			m_Root.File("outbox/mail2.txt", "ixvidex=mail2\nresendafter=20250101000000\n");
			Assert.Equal(new[] { Path.Combine(REMOTE + "outbox", "mail1.txt") },
				DornenoFso.GetEmailFiles(REMOTE + "outbox", "mail*.txt", new DateTime(2024, 1, 1)));
		}

		[Fact]
		public void SplitsATiffAndEndsAScanContainerOnTheServer()
		{
			DornenoFsoTests.WriteTiff(m_Root.File("tiff/scan.tif"), Color.White, Color.Black);
			// Page paths come back with the remote prefix, beside the source on the server.
			Assert.Equal(new[] { REMOTE + "tiff/scan.tif.1", REMOTE + "tiff/scan.tif.2" }, DornenoFso.SplitTiff(REMOTE + "tiff/scan.tif"));
			// With 1 and 2 the server gives page 2 alone, written CCITT G4 as in the local split.
			Assert.Equal(new[] { REMOTE + "tiff/scan.tif.2" }, DornenoFso.SplitTiff(REMOTE + "tiff/scan.tif", 1, 2));
			using (Tiff page = Tiff.Open(Path.Combine(m_Root.Path, "tiff/scan.tif.2"), "r"))
				Assert.Equal(Compression.CCITTFAX4, (Compression)page.GetField(TiffTag.COMPRESSION)[0].ToInt());

			string sDsc = m_Root.File("tiff/BOOK.DSC");
			using (FileStream fs = File.OpenWrite(sDsc))
			{
				// Two entries of 100 + 3 and 100 + 4 bytes; only the headers matter, so the image
				// bytes are zeros. The second header starts at 103.
				DornenoFsoTests.WriteImage(fs, "P", new byte[3]);
				DornenoFsoTests.WriteImage(fs, "C", new byte[4]);
			}
			Assert.Equal(DornenoFso.TiffImageType.Color, DornenoFso.TiffType(REMOTE + "tiff/BOOK.DSC", 103));
			Assert.True(DornenoFso.RemoveTiff(REMOTE + "tiff/BOOK.DSC", 103));
			// Removing the entry at 103 cuts the file back to the 103 bytes of the first entry.
			Assert.Equal(103, new FileInfo(sDsc).Length);
		}

		[Fact]
		public void AServerThatDoesNotAnswerGivesTheFailureResult()
		{
			string sHost = new App("Dorneno.Tests").Config.FileServer.Split(':')[0];
			// IPAddress.Parse needs the host part of FILESERVER as a numeric address. Port 0 lets
			// the system pick a free port; the listener accepts connections but never answers, so
			// each call must give up on its own.
			TcpListener silent = new TcpListener(IPAddress.Parse(sHost), 0);
			silent.Start();
			try
			{
				// Points DornenoFso at the silent port instead of the server.
				DornenoFso.Activate(string.Empty, sHost + ":" + ((IPEndPoint)silent.LocalEndpoint).Port, false);
				Stopwatch sw = Stopwatch.StartNew();
				Assert.False(DornenoFso.DirectoryExists(REMOTE + "list"));
				Assert.False(DornenoFso.DeleteFile(REMOTE + "info.txt"));
				// Both calls together must fail within 30 seconds, which bounds how long a call
				// waits.
				Assert.True(sw.Elapsed < TimeSpan.FromSeconds(30));
			}
			finally
			{
				silent.Stop();
				// A fresh App start activates the FILESERVER address again, so later tests reach
				// the server.
				new App("Dorneno.Tests").Init();
			}
		}

		/// <summary>
		/// The stand-in file server (stubs/FileServer) on the FILESERVER address, serving a fresh folder.
		/// </summary>
		public sealed class StandIn : IDisposable
		{
			/// <summary>
			/// Made as a field initialiser, so its path exists when the constructor starts the
			/// server.
			/// </summary>
			public readonly TempFolder Root = new TempFolder();
			private readonly Process m_Server;

			public StandIn()
			{
				string[] aAddress = new App("Dorneno.Tests").Config.FileServer.Split(':');
				// Five levels up from the test output folder, then into the server's build folder.
				string sExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/FileServer/bin/FileServer.exe");
				// The arguments are root, host and port, as Host.Main reads them; output is
				// redirected so the startup line can be read.
				m_Server = Process.Start(new ProcessStartInfo("mono", string.Format("\"{0}\" \"{1}\" {2} {3}", sExe, Root.Path, aAddress[0], aAddress[1]))
					{ UseShellExecute = false, RedirectStandardOutput = true });
				// Blocks until the server prints its one line, which it writes after its listener
				// has started, so no test runs before the server can answer.
				m_Server.StandardOutput.ReadLine();
			}

			public void Dispose()
			{
				// Kill, then WaitForExit, so the process has ended before its root folder is
				// deleted.
				m_Server.Kill();
				m_Server.WaitForExit();
				Root.Dispose();
			}
		}
	}
}
