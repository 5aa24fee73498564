/// <summary>构建信息。</summary>
internal static class BuildInfo
{
	public static string BuildDate => "2026-11-17 10:33";
	public static string Sha => "d3a3e31";
	/// <summary>
	/// Only the exact literal "unknown" gets the unknown-build label.
	/// </summary>
	public static string Display => Sha == "unknown" ? "未知构建" : $"构建 {Sha}";
}
