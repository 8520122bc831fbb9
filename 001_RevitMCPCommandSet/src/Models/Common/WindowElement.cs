/*
 * Carries one window request from JSON into the window-creation code; any key left out of the JSON
 * keeps the default set on its property here.
 */
using Newtonsoft.Json;
using System;

namespace RevitMCPCommandSet.Models.Common
{
    public class WindowElement
    {
        [JsonProperty("locationPoint")]
        public JZPoint LocationPoint { get; set; }

        [JsonProperty("facingFlipped")]
        public Boolean FacingFlipped { get; set; }

        [JsonProperty("category")]
        public string Category { get; set; } = "OST_Windows";

        /// <summary>
        /// The value -1 stays in place whenever typeId, baseLevelId or sillHeight is absent from
        /// the request.
        /// </summary>
        [JsonProperty("typeId")]
        public int TypeId { get; set; } = -1;

        [JsonProperty("baseLevelId")]
        public int BaseLevelId { get; set; } = -1;

        [JsonProperty("sillHeight")]
        public double SillHeight { get; set; } = -1;

    }
}
