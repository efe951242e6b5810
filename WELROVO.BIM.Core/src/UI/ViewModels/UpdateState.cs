/*
 * Tracks an update download: idle, in progress, finished, or failed.
 */
namespace WELROVO.BIM.Core.UI.ViewModels;
public enum UpdateState
{
  Idle,
  Downloading,
  Downloaded,
  Failed
}
