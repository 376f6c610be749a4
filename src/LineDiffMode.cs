/*
 * Byte-sized enum holding one line diff mode, ForceIgnoreWhitespace.
 */
namespace DiffCore
{
	public enum LineDiffMode : byte
	{
		ForceIgnoreWhitespace
	}
}
