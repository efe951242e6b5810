using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;

namespace WELROVO.BIM.Core.Data
{
    public partial class UserModel : ObservableObject
    {
        /// <summary>
        /// Not sent by the service; the view model builds it from the given and family names.
        /// </summary>
        [ObservableProperty]
        [JsonProperty("full_name")]
        private string _fullName;

        [ObservableProperty]
        [JsonProperty("given_name")]
        private string _givenName;

        [ObservableProperty]
        [JsonProperty("family_name")]
        private string _familyName;

        [ObservableProperty]
        [JsonProperty("user_id")]
        private string _userId;
    }
}
