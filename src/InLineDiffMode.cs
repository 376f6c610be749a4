/*
 * Byte-sized enum choosing between two in-line diff modes.
 */
namespace DiffCore
{
	public enum InLineDiffMode : byte
	{
		CharacterSmart,
		CharacterFull
	}
}
