// Replacement for Lidgren.Core's array extensions, written from DiffCore's calls; not the original library.
namespace Lidgren.Core
{
	public static class ArrayExtensions
	{
		public static void Fill<T>(this T[] array, T value)
		{
			System.Array.Fill(array, value);
		}
	}
}
