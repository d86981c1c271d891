/*
 * Tests the geometry models. FeatureModel clips a feature to a limit and exposes its attributes,
 * FeatureLayerModel gives a buffered extent over all its features, and a GeoNotesFeatureModel is
 * rebuilt from the Graphic it produces. Features are created from a ServiceFeatureTable that the
 * tests never load.
 */
using System;
using System.Collections.Generic;
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.UI;
using OpTracker2.Models;
using Xunit;

namespace OpTracker2.Tests
{
    public class GeometryModelTests
    {
        /// <summary>
        /// Every feature gets the single attribute Name = "Road 7", which the first test reads
        /// back.
        /// </summary>
        private static Feature CreateFeature(Geometry geometry)
        {
            var attributes = new Dictionary<string, object> { { "Name", "Road 7" } };
            return new ServiceFeatureTable(new Uri("http://127.0.0.1/arcgis/rest/services/Roads/FeatureServer/0")).CreateFeature(attributes, geometry);
        }

        [Fact]
        public void SecondaryFeatureIsClippedToTheLimitWidenedBy5000MetresInWebMercator()
        {
            var limit = Geometry.FromJson("{\"xmin\":13.0,\"ymin\":60.0,\"xmax\":13.01,\"ymax\":60.01,\"spatialReference\":{\"wkid\":4326}}");
            var road = Geometry.FromJson("{\"paths\":[[[12.5,60.005],[13.5,60.005]]],\"spatialReference\":{\"wkid\":4326}}");
            // The limit is projected to Web Mercator (102100) so the expected bounds can be
            // compared in metres.
            Envelope limitExtent = GeometryEngine.Project(limit, new SpatialReference(102100)).Extent;

            // The road runs from longitude 12.5 to 13.5, about 55 km either side of the limit in
            // Web Mercator, so both of its ends lie beyond the limit widened by 5000 m. The stored
            // X bounds must therefore equal the limit's bounds ± 5000 m, to 3 decimal places.
            var model = new FeatureModel(CreateFeature(road), limit);
            Geometry stored = model.GetGeometryAsGeometry();

            Assert.Equal(GeometryType.Polyline, stored.GeometryType);
            Assert.Equal(limitExtent.XMin - 5000, stored.Extent.XMin, 3);
            Assert.Equal(limitExtent.XMax + 5000, stored.Extent.XMax, 3);
            Assert.Equal("Road 7", model.GetAttributesAsKeyValuePair()[0].Value);

            var farRoad = Geometry.FromJson("{\"paths\":[[[15.0,61.0],[15.1,61.0]]],\"spatialReference\":{\"wkid\":4326}}");
            // A road wholly outside the widened limit gives an empty geometry, not null.
            Assert.True(new FeatureModel(CreateFeature(farRoad), limit).GetGeometryAsGeometry().IsEmpty);
        }

        [Fact]
        public void BufferedExtentCoversAllFeaturesAndTheBufferOnTheGround()
        {
            var layer = new FeatureLayerModel("Boundary");
            layer.FeatureModels.Add(new FeatureModel(CreateFeature(Geometry.FromJson("{\"rings\":[[[0,0],[0,200],[200,200],[200,0],[0,0]]],\"spatialReference\":{\"wkid\":102100}}"))));
            layer.FeatureModels.Add(new FeatureModel(CreateFeature(Geometry.FromJson("{\"rings\":[[[800,300],[800,500],[1000,500],[1000,300],[800,300]]],\"spatialReference\":{\"wkid\":102100}}"))));

            // The two squares span x 0..1000 and y 0..500. A 100 m buffer gives x -100..1100 and y
            // -100..600.
            Envelope extent = layer.GetBufferedExtent(100);

            Assert.Equal(-100, extent.XMin, 0);
            Assert.Equal(-100, extent.YMin, 0);
            Assert.Equal(1100, extent.XMax, 0);
            Assert.Equal(600, extent.YMax, 0);
        }

        [Fact]
        public void GeoNoteSurvivesTheWayToAGraphicAndBack()
        {
            var date = new DateTimeOffset(2026, 5, 4, 10, 30, 0, TimeSpan.Zero);
            var note = new GeoNotesFeatureModel("{G1}", 12, "Nest", "anna", date, "Keep 20 m away", "N-1", 0,
                "{\"rings\":[[[1000,1000],[1100,1000],[1100,1100],[1000,1000]]],\"spatialReference\":{\"wkid\":102100}}");
            Dictionary<string, object> attributes = note.GetAttributesAsKeyValuePair();
            // The attributes given to the Graphic include the note's geometry type besides those
            // that GetAttributesAsKeyValuePair returns.
            attributes.Add("NoteGeometryType", note.NoteGeometryType);

            var back = new GeoNotesFeatureModel(new Graphic(note.GetGeometryAsGeometry(), attributes), 1, 12, "{G1}");

            Assert.Equal("Polygon", back.NoteGeometryType);
            Assert.Equal(("Nest", "anna", date, "Keep 20 m away", "N-1", (short)0), (back.NoteType, back.UserID, back.DateUTC, back.Comment, back.NoteID, back.Deleted));
            // The rebuilt note's GeometryJson must equal the JSON of the source geometry, and
            // IsSyned must be 1.
            Assert.Equal(note.GetGeometryAsGeometry().ToJson(), back.GeometryJson);
            Assert.Equal(1, back.IsSyned);
        }
    }
}
