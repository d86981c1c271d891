using System.Collections.Generic;
using OpTracker2.Models;

namespace OpTracker2.Constants
{
    public static class LayerConstants
    {
        public const string BoundaryLayerName = "Block Boundary";

        /// <summary>
        /// Joins the label definitions of one layer into a single stored string.
        /// </summary>
        public const string LabelDelineator = "|~|";

        /// <summary>
        /// The known imagery types of tile packs, by the last part of the pack's file name.
        /// </summary>
        public static readonly IReadOnlyList<TilePackModel> ImageryTypes = new List<TilePackModel>
        {
            new TilePackModel { Name = "ortho", FullName = "Orthophoto", TopLegendText = "", BottomLegendText = "", LegendImageFilename = "" },
            new TilePackModel { Name = "wetness", FullName = "Depth to water", TopLegendText = "Wet", BottomLegendText = "Dry", LegendImageFilename = "legend_wetness.png" }
        };
    }
}
