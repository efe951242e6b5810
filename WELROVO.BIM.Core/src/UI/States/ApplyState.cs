/*
 * Stages of an apply flow, ending in Success or Error.
 */
namespace WELROVO.BIM.Core.UI.States;

public enum ApplyState
{
  NoProjectSelected,
  LoadingMetrics,
  ReadyToApply,
  Downloading,
  Applying,
  Success,
  Error
}
