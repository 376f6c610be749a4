/*
 * Gives each test its own temporary directory, lets it write nested files as text or bytes, and
 * removes the whole tree on dispose.
 */
using System;
using System.IO;
using System.Text;

namespace DiffCore.Tests
{
	// test helper: a temporary folder that is deleted afterwards
	public sealed class TestFolder : IDisposable
	{
		/// <summary>
		/// A new uniquely named temp directory is created when each instance is constructed.
		/// </summary>
		public readonly string Root = Directory.CreateTempSubdirectory("diffcore").FullName;

		public string Write(string relativePath, string text)
		{
			return Write(relativePath, Encoding.UTF8.GetBytes(text));
		}

		public string Write(string relativePath, byte[] bytes)
		{
			var path = Path.Combine(Root, relativePath);
			// Creates missing parent directories, so nested relative paths can be written
			// directly.
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllBytes(path, bytes);
			return path;
		}

		public void Dispose()
		{
			Directory.Delete(Root, true);
		}
	}
}
