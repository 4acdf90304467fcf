namespace Rendario.Common.Pyramid
{
	/// <summary>
	/// Where a tile's image is: in the memory cache, only on disk, nowhere, or on a pyramid level
	/// that stores no images.
	/// </summary>
	public enum ImageCacheState
	{
		Cached,
		NotCached,
		DoesNotExist,
		NotInCachePyramidLevel
	}
}
