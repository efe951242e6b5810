/*
 * Request body for creating a project, serialized by Newtonsoft under the project_name and
 * project_descr keys.
 */
using Newtonsoft.Json;

namespace WELROVO.BIM.Core.Data
{
    public class CreateProjectRequest
    {
        [JsonProperty("project_name")]
        public string ProjectName { get; set; }

        [JsonProperty("project_descr")]
        public string ProjectDescription { get; set; }
    }
}
