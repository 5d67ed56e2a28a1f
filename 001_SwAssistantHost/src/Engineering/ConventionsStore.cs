namespace SwAssistant.Host.Engineering;

/// <summary>
/// Pointers into the conventions storage; the storage itself lives in ConventionsDb.
/// </summary>
public static class ConventionsStore
{
  /// <summary>The folder that holds the conventions database.</summary>
  public static string Dir => ConventionsDb.Folder;

  /// <summary>The latest readable profile report.</summary>
  public static string ReportPath => ConventionsDb.ReportPath;
}
