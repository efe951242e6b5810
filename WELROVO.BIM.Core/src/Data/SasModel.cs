/*
 * Holds a URL, document GUID, blob path, container name and expiry read from snake_case JSON keys,
 * and raises change notifications when generated properties update them.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using System;

namespace WELROVO.BIM.Core.Data;

public partial class SasModel : ObservableObject
{
    [ObservableProperty]
    [JsonProperty("sas_url")]
    private string _sasUrl;

    [ObservableProperty]
    [JsonProperty("document_guid")]
    private string _documentGuid;

    [ObservableProperty]
    [JsonProperty("blob_path")]
    private string _blobPath;

    [ObservableProperty]
    [JsonProperty("container_name")]
    private string _containerName;

    /// <summary>
    /// If the JSON omits expires_at, this keeps default(DateTime), which is DateTime.MinValue.
    /// </summary>
    [ObservableProperty]
    [JsonProperty("expires_at")]
    private DateTime _expiresAt;
}
