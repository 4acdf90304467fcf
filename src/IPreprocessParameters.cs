namespace Rendario.Common.Pyramid
{
	using System.ComponentModel;

	/// <summary>
	/// The caller's parameters for preprocessing loaded tiles. The provider only listens for their
	/// changes and drops its cached tiles.
	/// </summary>
	public interface IPreprocessParameters : INotifyPropertyChanged
	{
	}
}
