/*
 * Checks BinaryDetection. IsBinaryFast decides from the file name's extension alone, ignoring
 * case, even for a name that is only an extension. IsBinary trusts a known extension and reads the
 * content only for an unknown one, where null bytes mean binary, but plain text or a lone UTF-16
 * byte order mark do not.
 */
using DiffCore;
using Xunit;

namespace DiffCore.Tests
{
	public class BinaryDetectionTests
	{
		[Fact]
		public void DetectsByExtensionAndByContent()
		{
			Assert.True(BinaryDetection.IsBinaryFast("picture.PNG"));
			Assert.True(BinaryDetection.IsBinaryFast(".exe"));
			Assert.False(BinaryDetection.IsBinaryFast("notes.txt"));

			using (var folder = new TestFolder())
			{
				// known text extension wins over content, unknown extension is read
				Assert.False(BinaryDetection.IsBinary(folder.Write("nulls.txt", new byte[] { 1, 0, 0, 2 })));
				Assert.True(BinaryDetection.IsBinary(folder.Write("nulls.data", new byte[] { 1, 0, 0, 2 })));
				Assert.False(BinaryDetection.IsBinary(folder.Write("plain.data", "just some text\n")));
				Assert.False(BinaryDetection.IsBinary(folder.Write("utf16.data", System.Text.Encoding.Unicode.GetPreamble())));
				// A missing file falls back to its extension: .png gives true, while .data or an
				// empty path gives false.
				Assert.True(BinaryDetection.IsBinary(folder.Root + "/missing.png"));
				Assert.False(BinaryDetection.IsBinary(folder.Root + "/missing.data"));
				Assert.False(BinaryDetection.IsBinary(""));
			}
		}
	}
}
