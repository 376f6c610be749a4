// Replacement for Lidgren.Core's LinesReader, written from DiffCore's calls; not the original library.
using System;
using System.IO;

namespace Lidgren.Core
{
	/// <summary>
	/// Reads a text file line by line
	/// </summary>
	public sealed class LinesReader : IDisposable
	{
		private readonly StreamReader m_reader;

		public LinesReader(string path, int bufferSize)
		{
			m_reader = new StreamReader(path, System.Text.Encoding.UTF8, true, bufferSize);
		}

		/// <summary>
		/// Returns false at the end of the file
		/// </summary>
		public bool ReadLine(out ReadOnlySpan<char> line)
		{
			var text = m_reader.ReadLine();
			line = text.AsSpan();
			return text != null;
		}

		public void Dispose()
		{
			m_reader.Dispose();
		}
	}
}
