/*
 * Abstract base class that declares no members of its own.
 */
namespace DiffCore
{
	public abstract class TimingBase
	{
	}
}
