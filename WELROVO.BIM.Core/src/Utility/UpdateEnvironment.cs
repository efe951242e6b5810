namespace WELROVO.BIM.Core.Utility;

/// <summary>
/// Base environment for the update service. Can be extrapolated for other services here, or in the future.
/// These are synced with the Launch Darkly Environments.
/// </summary>
public enum UpdateEnvironment
{
  /// <summary>
  /// Names should match the flag service environments they sync with.
  /// </summary>
  Dev,
  Stg,
  Prod
}
