/*
 * Defines weld kinds and gives serialized text through EnumMember attributes for members whose
 * names drop the spaces or hyphens. Members without an attribute serialize under their own name.
 * Implicit values run from 0 (None) to 24 (StaggerFilletWeld), and a second block has explicit
 * values 1001 to 1011.
 */
using System.Runtime.Serialization;

namespace WELROVO.BIM.Revit.Enums;

public enum WeldType
{
    /// <summary>
    /// None is 0, so any WeldType field that is never set reads as None.
    /// </summary>
    None,

    [EnumMember(Value = "Flare V")]
    FlareV,

    Square,

    V,

    Bevel,

    Y,

    HY,

    U,

    J,

    [EnumMember(Value = "Fillet weld")]
    Filletweld,

    Plug,

    [EnumMember(Value = "Spot weld")]
    Spotweld,

    [EnumMember(Value = "Line weld")]
    Lineweld,

    [EnumMember(Value = "Square edge weld")]
    Squareedgeweld,

    [EnumMember(Value = "Half-square edge weld")]
    Halfsquareedgeweld,

    [EnumMember(Value = "Front flush weld")]
    Frontflushweld,

    [EnumMember(Value = "Profile weld")]
    Profileweld,

    [EnumMember(Value = "Slant weld")]
    Slantweld,

    [EnumMember(Value = "Seam weld")]
    Seamweld,

    [EnumMember(Value = "Resuface weld")]
    Resufaceweld,

    Back,

    [EnumMember(Value = "Flare Bevel")]
    FlareBevel,
    /// <summary>
    /// Dummy is 22 only by its position, so inserting a member above it renumbers it and everything
    /// after it up to 24.
    /// </summary>
    Dummy,

    [EnumMember(Value = "Fillet on counter weld")]
    FilletOnCounterWeld,

    [EnumMember(Value = "Stagger fillet weld")]
    StaggerFilletWeld,

    /// <summary>
    /// Explicit numbering from 1001 keeps this block stable when implicit members above are added
    /// or reordered.
    /// </summary>
    [EnumMember(Value = "lange butt-welding")]
    Flangebuttwelding = 1001,

    [EnumMember(Value = "D-I")]
    DI = 1002,

    [EnumMember(Value = "V-Weld with back")]
    VWeldwithback = 1003,

    X = 1004,

    K = 1005,

    [EnumMember(Value = "D-Y")]
    DY = 1006,

    [EnumMember(Value = "K-web weld")]
    Kwebweld = 1007,

    [EnumMember(Value = "D-U")]
    DU = 1008,

    [EnumMember(Value = "D-HU")]
    DHU = 1009,

    VU = 1010,

    [EnumMember(Value = "Double fillet weld")]
    Doublefilletweld = 1011
}
