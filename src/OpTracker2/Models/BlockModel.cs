using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using System.Collections.Generic;

namespace OpTracker2.Models
{
    /// <summary>
    /// Holder for everything shown for one block. Most collections start empty rather than null, so
    /// callers can iterate without a null check; Details has no initializer and is null until set.
    /// </summary>
    public class BlockModel
    {
        /// <summary>
        /// Loaded when block is
        /// selected.  Contains the labels that displays on map
        /// for block.
        /// </summary>
        public BlockDetailsModel Details { get; set; }
        /// <summary>
        /// Loaded once prior to block selection.
        /// </summary>
        public List<TilePackModel> TilePacks { get; set; } = new List<TilePackModel>();

        /// <summary>
        /// Loaded when block is selected.  Is the
        /// primary layer to be shown on map.  Used in
        /// extent behavior and plays in higher then all
        /// other layers.
        /// </summary>
        public FeatureLayerModel Boundary { get; set; } = new FeatureLayerModel();

        /// <summary>
        /// Track data that gets added to blockDB
        /// for all operators
        /// </summary>
        public List<UnsyncedTrackFeatureModel> UnsyncedTracks { get; set; } = new List<UnsyncedTrackFeatureModel>();
        
        /// <summary>
        /// Loaded when block is selected. Is track data from HQ stored in local
        /// blockDB mbtileDB.
        /// </summary>
        public List<SyncedTrackFeatureModel> SyncedTracks { get; set; } = new List<SyncedTrackFeatureModel>();

        /// <summary>
        /// Starts empty and is never null; callers can add notes directly.
        /// </summary>
        public List<GeoNotesFeatureModel> GeoNotes { get; set; } = new List<GeoNotesFeatureModel>();

        /// <summary>
        /// Various secondary layers loaded when block is selected. Contains
        /// CDL/Hayfield, RiceIQ Layers
        /// </summary>
        public List<FeatureLayerModel> SecondaryLayers { get; set; } = new List<FeatureLayerModel>();
        
        /// <summary>
        /// Starts empty. Entries are BufferAreaModel rows keyed by Name.
        /// </summary>
        public List<BufferAreaModel> BufferedAreaCache { get; set; } = new List<BufferAreaModel>();
    }
}
