/*
 * Exercises the local branch of DornenoFso on files in a TempFolder. It covers copying, moving and
 * deleting, wildcard patterns that reach into sub folders, INI reading and writing, splitting
 * multipage TIFFs into numbered page files, pulling single images out of a scan container, and
 * picking the due email files. WriteTiff and WriteImage build the input files and are internal, so
 * FileServerTests can reuse them against the remote server.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using BitMiracle.LibTiff.Classic;
using Xunit;

namespace Dorneno.Tests
{
	public class DornenoFsoTests
	{
		[Fact]
		public void LocalFileWork()
		{
			using (TempFolder tmp = new TempFolder())
			{
				string sFile = tmp.File("a.txt", "12345");
				string sCopy = Path.Combine(tmp.Path, "b.txt"), sMoved = Path.Combine(tmp.Path, "sub", "c.txt");
				Assert.True(DornenoFso.FileExists(sFile));
				Assert.Equal(5, DornenoFso.FileLength(sFile));
				// b.txt does not exist yet, and a missing file gives length 0 rather than an
				// error.
				Assert.Equal(0, DornenoFso.FileLength(sCopy));
				DornenoFso.CopyFile(sFile, sCopy);
				// The target now exists, so a copy with overwrite off must throw IOException.
				Assert.Throws<IOException>(() => DornenoFso.CopyFile(sFile, sCopy, false));
				Assert.True(DornenoFso.CreateDirectory(Path.Combine(tmp.Path, "sub")));
				// Creates the move target beforehand, so the MoveFile below must replace its old
				// content.
				tmp.File("sub/c.txt", "old");
				DornenoFso.MoveFile(sCopy, sMoved);
				Assert.Equal("12345", File.ReadAllText(sMoved));
				Assert.False(DornenoFso.FileExists(sCopy));
				// b.txt has moved away, and c.txt in sub is not listed: a plain pattern looks only
				// at the folder itself.
				Assert.Equal(new[] { sFile }, DornenoFso.GetFiles(tmp.Path, "*.txt"));
				Assert.Equal(new[] { Path.Combine(tmp.Path, "sub") }, DornenoFso.GetDirectories(tmp.Path));
				Assert.True(DornenoFso.DirectoryExists(Path.Combine(tmp.Path, "sub")));
				Assert.True(DornenoFso.DeleteFile(sMoved));
				Assert.True(DornenoFso.LocalDirectoryIsEmpty(Path.Combine(tmp.Path, "sub")));
				Assert.False(DornenoFso.LocalDirectoryIsEmpty(tmp.Path));
				// A folder that does not exist counts as not empty.
				Assert.False(DornenoFso.LocalDirectoryIsEmpty(Path.Combine(tmp.Path, "missing")));
				// WriteText does not create the missing folder; it reports failure with false.
				Assert.False(DornenoFso.WriteText(Path.Combine(tmp.Path, "missing", "w.txt"), "text"));
			}
		}

		[Fact]
		public void PatternsWithWildcardsAndSubfolders()
		{
			using (TempFolder tmp = new TempFolder())
			{
				tmp.File("x1.tmp"); tmp.File("x2.tmp"); string sKeep = tmp.File("y.txt");
				string sScan = tmp.File("2024/p.tif"); tmp.File("1999/q.tif"); tmp.File("2024/r.txt");
				// The part before the backslash picks sub folders: 2* matches 2024 but not 1999,
				// and *.tif leaves out r.txt.
				Assert.Equal(new[] { sScan }, DornenoFso.GetFiles(tmp.Path, "2*\\*.tif"));
				// An empty pattern counts all six files, those in sub folders included.
				Assert.Equal(6, DornenoFso.CountFiles(tmp.Path, ""));
				// A wildcard in the path given to DeleteFile removes both x*.tmp files.
				Assert.True(DornenoFso.DeleteFile(Path.Combine(tmp.Path, "x*.tmp")));
				// Without a pattern, only the one top-level file that is left is listed.
				Assert.Equal(new[] { sKeep }, DornenoFso.GetFiles(tmp.Path));
			}
		}

		[Fact]
		public void IniReadAndWrite()
		{
			using (TempFolder tmp = new TempFolder())
			{
				// Holds a comment line, spaces around the =, a quoted value, and a second section
				// with the same key.
				string sIni = tmp.File("scan.hps", "; scanner\n[Job]\nPages = 3 \nName=\"Front desk\"\n\n[Other]\nPages=9\n");
				// Section and key names match regardless of case, and the spaces around 3 are
				// trimmed.
				Assert.Equal("3", DornenoFso.ReadIniFile(sIni, "JOB", "pages"));
				// The surrounding quotes are stripped from the value.
				Assert.Equal("Front desk", DornenoFso.ReadIniFile(sIni, "Job", "Name"));
				// A missing key and a missing file both give an empty string.
				Assert.Equal("", DornenoFso.ReadIniFile(sIni, "Job", "Missing"));
				Assert.Equal("", DornenoFso.ReadIniFile(Path.Combine(tmp.Path, "none.ini"), "Job", "Pages"));

				// The lower-case section name updates the existing Job section; Color then adds a
				// key to it, and New adds a whole section.
				DornenoFso.WriteIniFile(sIni, "job", "Pages", "4");
				DornenoFso.WriteIniFile(sIni, "Job", "Color", "yes");
				DornenoFso.WriteIniFile(sIni, "New", "Key", "v");
				Assert.Equal("4", DornenoFso.ReadIniFile(sIni, "Job", "Pages"));
				Assert.Equal("yes", DornenoFso.ReadIniFile(sIni, "Job", "Color"));
				// Writing Pages in Job leaves the same key in Other untouched.
				Assert.Equal("9", DornenoFso.ReadIniFile(sIni, "Other", "Pages"));
				Assert.Equal("v", DornenoFso.ReadIniFile(sIni, "New", "Key"));
			}
		}

		[Fact]
		public void SplitsTiffIntoNumberedPages()
		{
			using (TempFolder tmp = new TempFolder())
			{
				string sTiff = Path.Combine(tmp.Path, "scan.tif");
				// Three 4x4 pages: white, gray, black.
				WriteTiff(sTiff, Color.White, Color.Gray, Color.Black);

				string[] aPages = DornenoFso.SplitTiff(sTiff);
				// Page files sit beside the source, named by appending .1, .2 and .3.
				Assert.Equal(new[] { sTiff + ".1", sTiff + ".2", sTiff + ".3" }, aPages);
				using (Bitmap b = new Bitmap(aPages[1]))
					Assert.Equal(Color.Gray.ToArgb(), b.GetPixel(1, 1).ToArgb());

				// With 1 and 2 only page 2 comes out; the checks below find it bilevel and CCITT
				// G4 compressed, with the gray of that page turned white.
				string[] aSecond = DornenoFso.SplitTiff(sTiff, 1, 2);
				Assert.Equal(sTiff + ".2", Assert.Single(aSecond));
				using (Tiff page = Tiff.Open(aSecond[0], "r"))
				{
					Assert.Equal(1, page.GetField(TiffTag.BITSPERSAMPLE)[0].ToInt());
					Assert.Equal(Compression.CCITTFAX4, (Compression)page.GetField(TiffTag.COMPRESSION)[0].ToInt());
				}
				using (Bitmap b = new Bitmap(aSecond[0]))
				{
					Assert.Equal(Color.White.ToArgb(), b.GetPixel(1, 1).ToArgb());
				}

				// SplitTiffInTempFolder is static; the finally resets it so other tests split
				// beside the source again.
				DornenoFso.SplitTiffInTempFolder = true;
				try
				{
					string[] aTemp = DornenoFso.SplitTiff(sTiff, 0, 1);
					Assert.Equal(Path.Combine(Path.GetTempPath(), "scan.tif.1"), Assert.Single(aTemp));
					// The page lies outside the TempFolder, so it is removed by hand.
					File.Delete(aTemp[0]);
				}
				finally { DornenoFso.SplitTiffInTempFolder = false; }
			}
		}

		[Fact]
		public void ExtractsTiffFromScanContainer()
		{
			using (TempFolder tmp = new TempFolder())
			{
				// WriteImage puts a 100-byte header before each image, so the first entry spans
				// 100 + 3 = 103 bytes and the second header starts at offset 103.
				byte[] abFirst = { 1, 2, 3 }, abSecond = { 4, 5, 6, 7 };
				string sDsc = Path.Combine(tmp.Path, "BOOK.DSC");
				using (FileStream fs = File.Create(sDsc))
				{
					WriteImage(fs, "P", abFirst);
					WriteImage(fs, "C", abSecond);
				}
				string sTarget = Path.Combine(tmp.Path, "out.tif");
				Assert.True(DornenoFso.ExtractTiff(sDsc, 103, sTarget));
				Assert.Equal(abSecond, File.ReadAllBytes(sTarget));
				// The colour letter in the header decides the type: C gives Color, P gives Normal.
				Assert.Equal(DornenoFso.TiffImageType.Color, DornenoFso.TiffType(sDsc, 103));
				Assert.Equal(DornenoFso.TiffImageType.Normal, DornenoFso.TiffType(sDsc, 0));

				// Offset 50 lies inside the first entry, not at a header, so extraction fails and
				// no target file is left.
				Assert.False(DornenoFso.ExtractTiff(sDsc, 50, sTarget));
				Assert.False(File.Exists(sTarget));

				// RemoveTiff drops the entry at 103, so that entry can no longer be extracted
				// while the first one still can.
				Assert.True(DornenoFso.RemoveTiff(sDsc, 103));
				Assert.False(DornenoFso.ExtractTiff(sDsc, 103, sTarget));
				Assert.True(DornenoFso.ExtractTiff(sDsc, 0, sTarget));
				Assert.Equal(abFirst, File.ReadAllBytes(sTarget));
			}
		}

		[Fact]
		public void EmailFilesLaterThanTheSendDateAreLeftOut()
		{
			using (TempFolder tmp = new TempFolder())
			{
				// mail1 carries the ixvidex key and an upper-case GROUPSENDAFTER equal to the send
				// date, so it is due; its body value holds an = of its own.
				string sDue = tmp.File("mail1.txt", "ixvidex=mail1\nGROUPSENDAFTER=20240101120000\nto=a@b.nl\nbody=x=y\n");
				// A groupsendafter in |-separated form, one second after the send date, keeps
				// mail2 out.
				tmp.File("mail2.txt", "ixvidex=mail2\nto=a@b.nl\ngroupsendafter=2024|1|1|12|0|1\nbody=\n");
				// IXVIDEX with a resendafter after the send date keeps mail3 out, while mail4 has
				// the same resendafter but no ixvidex key and stays in.
				tmp.File("mail3.txt", "IXVIDEX=mail3\nresendafter=20250101000000\n");
				string sOther = tmp.File("mail4.txt", "other=1\nresendafter=20250101000000\n");
				string[] aFiles = DornenoFso.GetEmailFiles(tmp.Path, "mail*.txt", new DateTime(2024, 1, 1, 12, 0, 0));
				// Sorted because the listing order is not fixed.
				Array.Sort(aFiles);
				Assert.Equal(new[] { sDue, sOther }, aFiles);
			}
		}

		/// <summary>
		/// Appends one scan container entry: a 100-character ASCII header padded with spaces, then
		/// the image bytes. The header holds the colour letter, a name right-aligned in 25
		/// characters, two numbers, and the image length right-aligned in 10.
		/// </summary>
		internal static void WriteImage(Stream s, string sColorType, byte[] abTiff)
		{
			string sHeader = ("Dorneno Post tiff-file header " + sColorType + "BOOK".PadLeft(25) + "1".PadLeft(6)
				+ "1".PadLeft(4) + abTiff.Length.ToString().PadLeft(10)).PadRight(100);
			byte[] abHeader = Encoding.ASCII.GetBytes(sHeader);
			s.Write(abHeader, 0, abHeader.Length);
			s.Write(abTiff, 0, abTiff.Length);
		}

		/// <summary>A multipage RGB TIFF with one 4x4 page per colour.</summary>
		internal static void WriteTiff(string sFile, params Color[] aColors)
		{
			using (Tiff tiff = Tiff.Open(sFile, "w"))
			{
				foreach (Color c in aColors)
				{
					tiff.SetField(TiffTag.IMAGEWIDTH, 4);
					tiff.SetField(TiffTag.IMAGELENGTH, 4);
					tiff.SetField(TiffTag.BITSPERSAMPLE, 8);
					tiff.SetField(TiffTag.SAMPLESPERPIXEL, 3);
					tiff.SetField(TiffTag.PHOTOMETRIC, Photometric.RGB);
					tiff.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
					tiff.SetField(TiffTag.ROWSPERSTRIP, 4);
					tiff.SetField(TiffTag.SUBFILETYPE, FileType.PAGE);
					byte[] abRow = new byte[12];
					// Each row holds 4 pixels of 3 samples, 12 bytes; with ROWSPERSTRIP 4 the page
					// is a single strip.
					for (int x = 0; x < 4; x++) { abRow[3 * x] = c.R; abRow[3 * x + 1] = c.G; abRow[3 * x + 2] = c.B; }
					for (int y = 0; y < 4; y++)
						tiff.WriteScanline(abRow, y);
					// WriteDirectory closes the page, so the next pass of the loop starts a new
					// one.
					tiff.WriteDirectory();
				}
			}
		}
	}
}
