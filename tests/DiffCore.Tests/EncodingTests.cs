/*
 * Checks EncodingsUtils against files written into a TestFolder. DetectEncoding must give the
 * right code page for each UTF byte order mark, for UTF-8 and UTF-16 of either byte order without
 * one, and for an encoding named in an XML header. The returned Encoding must have a preamble
 * exactly when the file had one. CheckBom is then tried with that detected encoding, and
 * GetAllEncodings must come back sorted by display name.
 */
using System;
using System.Linq;
using System.Text;
using DiffCore;
using Xunit;

namespace DiffCore.Tests
{
	public class EncodingTests
	{
		/// <summary>
		/// The non-ASCII letters make the UTF-8 bytes differ from plain ASCII.
		/// </summary>
		const string Text = "héllo\nwörld\n";

		/// <summary>
		/// Builds the file bytes as the encoding's preamble followed by the encoded text; for
		/// UTF8Encoding(true) that is EF BB BF before the text.
		/// </summary>
		static byte[] WithBom(Encoding encoding, string text)
		{
			return encoding.GetPreamble().Concat(encoding.GetBytes(text)).ToArray();
		}

		[Fact]
		public void DetectEncodingReadsBomsXmlHeaderAndContent()
		{
			using (var folder = new TestFolder())
			{
				// Each case holds the file name, its bytes, the expected code page (65001 UTF-8,
				// 1200/1201 UTF-16 LE/BE, 12000/12001 UTF-32 LE/BE, 28591 ISO-8859-1) and whether
				// a preamble is expected.
				var cases = new (string name, byte[] bytes, int codePage, bool bom)[]
				{
					("utf8bom.txt", WithBom(new UTF8Encoding(true), Text), 65001, true),
					("utf16le.txt", WithBom(Encoding.Unicode, Text), 1200, true),
					("utf16be.txt", WithBom(Encoding.BigEndianUnicode, Text), 1201, true),
					("utf32le.txt", WithBom(Encoding.UTF32, Text), 12000, true),
					("utf32be.txt", WithBom(new UTF32Encoding(true, true), Text), 12001, true),
					("utf8.txt", new UTF8Encoding(false).GetBytes(Text), 65001, false),
					("utf16le-nobom.txt", Encoding.Unicode.GetBytes("hello\nworld\n"), 1200, false),
					("utf16be-nobom.txt", Encoding.BigEndianUnicode.GetBytes("hello\nworld\n"), 1201, false),
					("latin.xml", Encoding.ASCII.GetBytes("<?xml version=\"1.0\" encoding=\"iso-8859-1\"?>\n<a/>\n"), 28591, false),
				};

				foreach (var c in cases)
				{
					var path = folder.Write(c.name, c.bytes);
					var encoding = EncodingsUtils.DetectEncoding(path);
					Assert.True(c.codePage == encoding.CodePage, c.name + ": " + encoding.CodePage);
					Assert.True(c.bom == (encoding.GetPreamble().Length > 0), c.name + " preamble");
					// The Latin-1 case is left out here because it is checked below, where it
					// gives NotApplicable.
					if (c.codePage != 28591)
						Assert.True((c.bom ? EncodingsUtils.HasBom.BomPresent : EncodingsUtils.HasBom.BomMissing) == EncodingsUtils.CheckBom(path, encoding), c.name + " CheckBom");
				}

				// no BOM for such encodings, or nothing to read
				Assert.Equal(EncodingsUtils.HasBom.NotApplicable, EncodingsUtils.CheckBom(folder.Root + "/latin.xml", Encoding.Latin1));
				Assert.Equal(EncodingsUtils.HasBom.NotApplicable, EncodingsUtils.CheckBom(folder.Root + "/missing.txt", Encoding.UTF8));
				// A file that does not exist gives Encoding.Default's code page rather than an
				// exception.
				Assert.Equal(Encoding.Default.CodePage, EncodingsUtils.DetectEncoding(folder.Root + "/missing.txt").CodePage);
			}
		}

		[Fact]
		public void GetAllEncodingsListsThemByDisplayName()
		{
			var all = EncodingsUtils.GetAllEncodings();
			Assert.Contains(all, e => e.CodePage == 65001);
			Assert.Contains(all, e => e.CodePage == 1200);
			// The list itself must already be in ordinal order of DisplayName, not merely hold the
			// right entries.
			Assert.Equal(all.Select(e => e.DisplayName).OrderBy(n => n, StringComparer.Ordinal), all.Select(e => e.DisplayName));
		}
	}
}
