namespace GarreLix.RDB.View.Resources
{
	/// <summary>
	/// Localized texts by key. No resource store ships with the site, so every key gives its fallback text.
	/// </summary>
	public static class ResourceUtils
	{
		public static string GetString(string key, string fallback)
		{
			return fallback;
		}
	}
}
