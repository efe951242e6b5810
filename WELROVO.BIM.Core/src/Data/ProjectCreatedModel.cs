/*
 * Server reply describing a newly created project, mapped from snake_case JSON keys onto
 * observable properties. Newtonsoft fills the annotated private fields directly, so
 * deserialization raises no change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using System;

namespace WELROVO.BIM.Core.Data
{
    public partial class ProjectCreatedModel : ObservableObject
    {
        [JsonProperty("project_guid")]
        [ObservableProperty]
        private string _projectGuid;

        [JsonProperty("request_guid")]
        [ObservableProperty]
        private string _requestGuid;

        [JsonProperty("project_name")]
        [ObservableProperty]
        private string _projectName;

        [JsonProperty("project_descr")]
        [ObservableProperty]
        private string _projectDescr;

        [JsonProperty("project_status_id")]
        [ObservableProperty]
        private int? _projectStatusId;

        [JsonProperty("insert_user_guid")]
        [ObservableProperty]
        private string _insertUserGuid;

        [JsonProperty("modify_user_guid")]
        [ObservableProperty]
        private string _modifyUserGuid;

        /// <summary>
        /// This field is non-nullable, so a missing modify_timestamp key leaves it at
        /// DateTime.MinValue, unlike the string timestamps in ProjectModel.
        /// </summary>
        [JsonProperty("modify_timestamp")]
        [ObservableProperty]
        private DateTime _modifyTimestamp;
    }
}
