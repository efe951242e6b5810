/*
 * JSON response with a project list and the more_project flag; both stay null when their keys are
 * absent.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using System.Collections.ObjectModel;

namespace WELROVO.BIM.Core.Data
{
    public partial class ProjectCollection : ObservableObject
    {
        [ObservableProperty]
        [JsonProperty("projects")]
        private ObservableCollection<ProjectModel> _projects;

        [ObservableProperty]
        [JsonProperty("more_project")]
        private bool? _moreProject;
    }
}
