/*
 * Request of the interior elevation handler: an existing marker or a marker type and location (mm), the host plan view, the marker index, the view name, far clip offset (mm) or a room.
 */
using Newtonsoft.Json;
using RevitMCPCommandSet.Models.Common;

namespace RevitMCPCommandSet.Models.Views
{
    /// <summary>
    /// Request of the interior elevation handler.
    /// </summary>
    public class ElevationCreationInfo
    {
        [JsonProperty("markerId")] public long? MarkerId { get; set; }
        [JsonProperty("markerTypeId")] public long? MarkerTypeId { get; set; }
        [JsonProperty("location")] public JZPoint Location { get; set; }
        [JsonProperty("hostViewId")] public long HostViewId { get; set; }
        [JsonProperty("index")] public int Index { get; set; }
        [JsonProperty("viewName")] public string ViewName { get; set; }
        [JsonProperty("farClipOffset")] public double? FarClipOffset { get; set; }
        [JsonProperty("roomId")] public long? RoomId { get; set; }
    }
}
