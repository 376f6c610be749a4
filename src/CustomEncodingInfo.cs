/*
 * Holds an Encoding with its names and code page; GetEncoding returns the stored field.
 */
using System.Text;

namespace DiffCore
{
	public sealed class CustomEncodingInfo
	{
		public string DisplayName;
		public string Name;
		public int CodePage;
		public Encoding Encoding;

		public Encoding GetEncoding()
		{
			return Encoding;
		}
	}
}
