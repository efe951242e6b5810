/*
 * Project list entry whose server fields come from JSON, while the status text and connection
 * metrics are set locally. The status text drives the computed DateText and IsDraft values.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;

namespace WELROVO.BIM.Core.Data
{
    public partial class ProjectModel : ObservableObject
    {
        [JsonProperty("project_name")]
        [ObservableProperty]
        private string _projectName;

        [JsonProperty("project_guid")]
        [ObservableProperty]
        private string _projectGuid;

        [JsonProperty("project_descr")]
        [ObservableProperty]
        private string _projectDescription;

        [JsonProperty("project_status_id")]
        [ObservableProperty]
        private int? _projectStatusId;

        /// <summary>
        /// Timestamps stay raw strings here; this class does no parsing or formatting.
        /// </summary>
        [JsonProperty("modify_timestamp")]
        [ObservableProperty]
        private string _modifyTimestamp;

        [JsonProperty("insert_timestamp")]
        [ObservableProperty]
        private string _insertTimestamp;

        [JsonProperty("eligible_connection_count")]
        [ObservableProperty]
        private int? _eligibleConnectionCount;

        /// <summary>
        /// Defaults to "Unknown", so a project counts as a draft showing "Modified" until the text
        /// is set to exactly "Published". Changing it also raises change notifications for IsDraft
        /// and DateText, which hold no stored value of their own.
        /// </summary>
        [ObservableProperty]
        [JsonIgnore]
        [NotifyPropertyChangedFor(nameof(IsDraft))]
        [NotifyPropertyChangedFor(nameof(DateText))]
        private string _statusText = "Unknown";

        [ObservableProperty]
        [JsonIgnore]
        private ConnectionMetricsModel _connectionMetrics;

        [JsonIgnore]
        public string DateText => this.IsDraft ? "Modified" : "Published";

        /// <summary>
        /// This is an ordinal, case-sensitive comparison, so "published" still counts as a draft.
        /// </summary>
        [JsonIgnore]
        public bool IsDraft => this.StatusText != "Published";
    }
}
