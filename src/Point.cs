namespace Rendario.Types
{
	/// <summary>
	/// Rendario's own point type. The pyramid names it only through an alias and uses none of its
	/// members.
	/// </summary>
	public struct Point
	{
	}
}
