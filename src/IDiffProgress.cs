/*
 * Lets a running diff report percent done and ask whether to stop.
 */
namespace DiffCore
{
	public interface IDiffProgress
	{
		bool IsCancelled { get; }

		void SetProgress(int percent, string text);
	}
}
