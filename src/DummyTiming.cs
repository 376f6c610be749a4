/*
 * A TimingBase subclass adding no members, exposed as one shared static instance.
 */
namespace DiffCore.Internal
{
	public sealed class DummyTiming : TimingBase
	{
		public static readonly DummyTiming Instance = new DummyTiming();
	}
}
