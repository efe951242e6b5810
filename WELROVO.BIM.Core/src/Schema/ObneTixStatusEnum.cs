/*
 * Lists the statuses an ObneTix item can take, each with a matching display label and serialized
 * name.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace WELROVO.BIM.Core.Schema;

public enum ObneTixStatusEnum
{
    /// <summary>
    /// Serializers that honor EnumMember write these Value strings, so renaming a member alone
    /// doesn't change the stored text.
    /// </summary>
    [Display( Name = "Kept" )]
    [EnumMember( Value = "Kept" )]
    Kept,
    [Display( Name = "Dropped" )]
    [EnumMember( Value = "Dropped" )]
    Dropped,
    [Display( Name = "Unverified" )]
    [EnumMember( Value = "Unverified" )]
    Unverified,
    [Display( Name = "Unpredicted" )]
    [EnumMember( Value = "Unpredicted" )]
    Unpredicted,
    [Display( Name = "New" )]
    [EnumMember( Value = "New" )]
    New,
    [Display( Name = "Source" )]
    [EnumMember( Value = "Source" )]
    Source
}
