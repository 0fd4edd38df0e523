using System.Configuration;

/// <summary>
/// Names the group of actions this build serves, as set in the appSettings of App.config.
/// </summary>
internal static class Edition {
  public static readonly string Group = ConfigurationManager.AppSettings["Group"];
}
