namespace WELROVO.BIM.Core.UI.States;

/// <summary>
/// Members map to integers by position, so reordering changes stored or compared values.
/// </summary>
public enum CreateProjectState
{
    Ready,        // ready to create
    Working,      // creating
    Created,      // success
    Error         // failed
}
