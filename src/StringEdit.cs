/*
 * A SequenceEdit with an extra DisplayType, shown beside DiffType in the debugger display.
 */
namespace DiffCore
{
	[System.Diagnostics.DebuggerDisplay("Left: idx {LeftIndex} len {LeftLength}     Right: idx {RightIndex} len {RightLength}     Type: {DiffType}     DisplayType: {DisplayType}")]
	public sealed class StringEdit : SequenceEdit
	{
		public SequenceEditType DisplayType;
	}
}
