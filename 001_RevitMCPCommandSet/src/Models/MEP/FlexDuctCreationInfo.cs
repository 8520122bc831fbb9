/*
 * Describes one flex duct through an ordered list of JZPoint vertices. It is sized round by
 * DiameterMm or rectangular by WidthMm and HeightMm. Its type and system are chosen by id or name,
 * and it has optional element ids to attach at each end. The constructor starts Points as an empty
 * list, so a missing key never yields null.
 */
using Newtonsoft.Json;
using RevitMCPCommandSet.Models.Common;
using System.Collections.Generic;

namespace RevitMCPCommandSet.Models.MEP
{
    public class FlexDuctCreationInfo
    {
        public FlexDuctCreationInfo()
        {
            // When points are present, Newtonsoft adds them to this existing list under its
            // default object-creation handling.
            this.Points = new List<JZPoint>();
        }

        [JsonProperty("points")]
        public List<JZPoint> Points { get; set; }

        /// <summary>
        /// Shape is free text; the three size numbers are nullable and nothing here ties them to
        /// it.
        /// </summary>
        [JsonProperty("shape")]
        public string Shape { get; set; }

        [JsonProperty("diameterMm")]
        public double? DiameterMm { get; set; }

        [JsonProperty("widthMm")]
        public double? WidthMm { get; set; }

        [JsonProperty("heightMm")]
        public double? HeightMm { get; set; }

        [JsonProperty("flexDuctTypeId")]
        public string FlexDuctTypeId { get; set; }

        [JsonProperty("flexDuctTypeName")]
        public string FlexDuctTypeName { get; set; }

        [JsonProperty("systemTypeId")]
        public string SystemTypeId { get; set; }

        [JsonProperty("systemTypeName")]
        public string SystemTypeName { get; set; }

        [JsonProperty("levelId")]
        public string LevelId { get; set; }

        [JsonProperty("levelName")]
        public string LevelName { get; set; }

        /// <summary>
        /// Each end's element id is optional and independent of the other.
        /// </summary>
        [JsonProperty("connectFromElementId")]
        public string ConnectFromElementId { get; set; }

        [JsonProperty("connectToElementId")]
        public string ConnectToElementId { get; set; }

        /// <summary>
        /// A missing dryRun key reads as false.
        /// </summary>
        [JsonProperty("dryRun")]
        public bool DryRun { get; set; }

        [JsonProperty("mark")]
        public string Mark { get; set; }

        [JsonProperty("provenance")]
        public ProvenanceInfo Provenance { get; set; }

        /// <summary>
        /// Placeholder flex ducts break when any endpoint is unconnected. Legacy direct-export runs keep
        /// this false (leave loose); the visual-proof rebuild profile sets it so an unconnected placeholder
        /// fails the run instead of shipping as a floating end.
        /// </summary>
        [JsonProperty("strict")]
        public bool Strict { get; set; } = true;
    }
}
