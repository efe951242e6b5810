/*
 * Observable holder for kept, dropped and total connection counts read from the JSON keys kept,
 * dropped and total; each stays null when its key is absent.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;

namespace WELROVO.BIM.Core.Data
{
    public partial class ConnectionMetricsModel : ObservableObject
    {
        [ObservableProperty]
        [JsonProperty("kept")]
        private int? _keptConnections;

        [ObservableProperty]
        [JsonProperty("dropped")]
        private int? _droppedConnections;

        [ObservableProperty]
        [JsonProperty("total")]
        private int? _totalConnections;
    }
}
