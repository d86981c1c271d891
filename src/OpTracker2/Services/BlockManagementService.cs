/*
 * Creates, downloads, uploads and re-syncs forestry "blocks" between the device's local database
 * and ArcGIS feature services. CreateNewBlock and SyncBlock both funnel into GetBlockFromServer.
 * That method fetches the block boundary, an optional per-block base-layer list stored as an XML
 * attachment, paged track points, geo notes for three geometry types, and every configured
 * secondary layer, then fills the BlockModel. Before that re-download, SyncBlock pushes local geo
 * notes and unsynced track points up in batches of 500, and each batch is retried after a failure.
 * Most server calls share one decompressing HttpClient and re-fetch an authentication token for
 * each request. Several Stopwatch fields and debug strings are shared instance state that
 * accumulates timings across calls.
 */
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Mapping;
using Beldalor.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OpTracker2.Constants;
using OpTracker2.Extensions;
using OpTracker2.Internationalization.Resources;
using OpTracker2.Beldalor.Utils;
using OpTracker2.Models;
using Plugin.Connectivity;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace OpTracker2.Services
{
    /// <summary>
    /// Service that sits between the UI, the local database (reached through
    /// AppModel.DatabaseAccessService) and the ArcGIS REST endpoints named in AppModel settings.
    /// </summary>
    public class BlockManagementService
    {
        /// <summary>
        /// Shared application model, giving access to settings, the database service and the
        /// in-memory BlockDetails list that this service replaces after creating or deleting a
        /// block.
        /// </summary>
        AppModel _appModel;
        /// <summary>
        /// One client reused for all JSON queries made by this instance; only the attachment
        /// download in GetBlockLayerConfigFromServer builds its own client.
        /// </summary>
        HttpClient _httpClient;

        public BlockManagementService(AppModel appModel)
        {
            _appModel = appModel;
            // Gzip and deflate decompression is switched on so the REST responses, which can hold
            // thousands of features, are unpacked transparently before the JSON reader sees them.
            _httpClient = new HttpClient(new HttpClientHandler() { AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate });
        }

        #region Create New Block
        /// <summary>
        /// Downloads a full block for the chosen details, saves it locally and appends it to
        /// AppModel.BlockDetails. It throws before any download when the portal host cannot be
        /// reached.
        /// </summary>
        public async Task CreateNewBlock(BlockDetailsModel blockDetails, IProgress<string> progessReporter)
        {
            // CONNECTION_TIMEOUT is in seconds and is turned into milliseconds here, so a setting
            // of 10 gives the reachability probe 10,000 ms on the portal's host and port.
            if (!await CrossConnectivity.Current.IsRemoteReachable(new Uri(AppModel.Instance.Settings.ARCGIS_PORTAL_URL).Host, new Uri(AppModel.Instance.Settings.ARCGIS_PORTAL_URL).Port, AppModel.Instance.Settings.CONNECTION_TIMEOUT * 1000))
            {
                throw new Exception(AppResources.ArcGISConnectionError);
            }

            // A fresh BlockModel holds only the details at this point; GetBlockFromServer fills
            // its boundary, tracks, geo notes and layers in place.
            BlockModel block = new BlockModel()
            {
                Details = blockDetails
            };

            // Any failure during download propagates from here, so nothing is saved and
            // BlockDetails is left unchanged.
            await GetBlockFromServer(block, progessReporter);

            // The block is persisted before it is added to the in-memory list, so the list never
            // shows a block that has no local copy.
            _appModel.DatabaseAccessService.SaveBlock(block);

            // The property receives a new collection instance with the new details appended,
            // instead of an in-place Add on the existing collection.
            ObservableCollection<BlockDetailsModel> blockDetailsCopy = new ObservableCollection<BlockDetailsModel>(_appModel.BlockDetails);
            blockDetailsCopy.Add(block.Details);
            _appModel.BlockDetails = blockDetailsCopy;
        }


        /// <summary>
        /// Timers shared across calls on this instance. Start resumes without a reset, so
        /// ElapsedMilliseconds sums every run made since the service was created.
        /// </summary>
        private Stopwatch GetTrack = new Stopwatch();
        private Stopwatch GetSecondayLayer = new Stopwatch();
        private Stopwatch GetLayerBoundary = new Stopwatch();
        /// <summary>
        /// Hold the text of the most recent timing measurements; they are only written in this
        /// class.
        /// </summary>
        string DebugMessageGetTrack = "";
        string DebugMessageSecondayLayer = "";
        #endregion


        #region Query Server
        /// <summary>
        /// Lists the blocks marked ready on the block-boundary service, attributes only and no
        /// geometry. It validates the service schema and each row, and flags blocks already on the
        /// device with the status "on device". The companyName argument only appears in the log
        /// event.
        /// </summary>
        public async Task<List<BlockDetailsModel>> GetBlockDetailsFromServer(string companyName)
        {
            Metrics.LogEvent("GetAllBlockDetailsFromServer Called", "companyName", companyName);

            if (!await CrossConnectivity.Current.IsRemoteReachable(new Uri(AppModel.Instance.Settings.ARCGIS_PORTAL_URL).Host, new Uri(AppModel.Instance.Settings.ARCGIS_PORTAL_URL).Port, AppModel.Instance.Settings.CONNECTION_TIMEOUT * 1000))
            {
                throw new Exception(AppResources.ArcGISConnectionError);
            }

            // SERVER_REST_URL is the block-boundary layer; CheckForSecureURL is applied to it
            // before the query path is appended.
            Uri blockBoundaryFeatureServiceURL = new Uri(UrlUtility.CheckForSecureURL(_appModel.Settings.SERVER_REST_URL));

            // The token is fetched before the license update and the query, and it is appended to
            // the query string.
            string authToken = await AuthenticationService.Instance.GetAuthenticationToken();

            // License refresh is awaited here, so a failure there aborts the listing before any
            // query is sent.
            await AuthenticationService.Instance.UpdateAndSaveLicense();

            List<BlockDetailsModel> output = new List<BlockDetailsModel>();

            // Decoded, the query asks for all fields, sorted by Block_ID ascending, with spatial
            // reference 3857, no geometry, and the filter LOWER(Status) = 'ready'.
            Uri url = new Uri(blockBoundaryFeatureServiceURL + "/query?f=json&orderByFields=Block_ID%20ASC&outFields=%2A&outSR=3857&returnGeometry=false&where=LOWER%28Status%29%20%3D%20%27ready%27&token=" + authToken);

            using (Stream stream = await _httpClient.GetStreamAsync(url))
            {
                using (StreamReader streamReader = new StreamReader(stream))
                {
                    using (JsonTextReader jsonReader = new JsonTextReader(streamReader))
                    {
                        JsonSerializer serializer = new JsonSerializer();
                        // The whole response is loaded into one JObject so that the error, fields
                        // and features sections can all be checked.
                        JObject jObjectEntireResponse = serializer.Deserialize<JObject>(jsonReader);

                        // ArcGIS can report failures inside a normal response body with an "error"
                        // object, so that object is checked before anything else.
                        if (jObjectEntireResponse["error"] != null)
                        {
                            Metrics.LogEvent("GetBlockDetailsFromServer Error", "Error", jObjectEntireResponse["error"].ToString());
                            throw new Exception(AppResources.ErrorFromServerMsg + "\n" + jObjectEntireResponse["error"].ToString());
                        }

                        #region check for fields and proper dataTypes
                        // The schema check below needs the "fields" array; a response without it
                        // is rejected outright.
                        if (jObjectEntireResponse["fields"] == null)
                        {
                            throw new Exception(AppResources.FieldsNotPresentError);
                        }

                        // Required schema: each field name maps to the ArcGIS type string it must
                        // have. Both a missing field and a wrong type stop the whole listing.
                        Dictionary<string, string> expectedFields = new Dictionary<string, string>();
                        expectedFields.Add("Block_ID", "esriFieldTypeString");
                        expectedFields.Add("Forest", "esriFieldTypeString");
                        expectedFields.Add("ServiceURL", "esriFieldTypeString");
                        expectedFields.Add("PercentComplete", "esriFieldTypeDouble");
                        expectedFields.Add("BlockPreparedDate", "esriFieldTypeDate");

                        Dictionary<string, string> receivedFields = new Dictionary<string, string>();
                        // Dictionary.Add throws if the service reports the same field name twice.
                        foreach (var child in jObjectEntireResponse["fields"].Children())
                        {
                            receivedFields.Add(child["name"].ToString(), child["type"].ToString());
                        }

                        // Only the listed fields are checked; extra fields on the service are
                        // ignored.
                        foreach (var kvp in expectedFields)
                        {
                            if (!receivedFields.ContainsKey(kvp.Key))
                            {
                                throw new Exception(AppResources.BBServiceNotContainFieldFirstMsg + " {" + kvp.Key + "} " + AppResources.Field + "\n\n" + AppResources.ContactGISAdministrator);
                            }
                            else if (receivedFields[kvp.Key] != kvp.Value)
                            {
                                throw new Exception(AppResources.BBFeatureService + " {" + kvp.Key + "} " + AppResources.BBFieldNotRightDataTypeMsg + " {" + kvp.Value + "}.\n\n" + AppResources.ContactGISAdministrator);
                            }
                        }
                        #endregion

                        // An absent "features" key is an error, while an empty features array
                        // simply returns an empty list.
                        if (jObjectEntireResponse["features"] == null)
                        {
                            throw new Exception(AppResources.NoDataFound);
                        }

                        // ListIndex counts only the rows that pass the ready check. For example,
                        // with three features where the second is not ready, the two kept blocks
                        // get indexes 0 and 1.
                        int listIndex = 0;
                        foreach (var item in jObjectEntireResponse["features"].Children())
                        {
                            if (item["attributes"] == null)
                            {
                                throw new Exception(AppResources.AttibutesMissing);
                            }

                            JToken blockAttributes = item["attributes"];

                            #region Loop Atrributes
                            // A missing or empty Status on any feature aborts the whole listing,
                            // not just that row.
                            if (string.IsNullOrEmpty(blockAttributes["Status"].Value<string>()))
                            {
                                throw new Exception(AppResources.StatusEmpty);
                            }

                            string Status = blockAttributes["Status"].Value<string>();

                            // The server filter already limits the rows to ready blocks; this
                            // comparison applies the same rule on the client.
                            if (Status.ToLower() == "ready")
                            {
                                BlockDetailsModel blockDetailsModel = new BlockDetailsModel();

                                #region BlockID
                                if (!blockAttributes.GetAndCheckValue("Block_ID", typeof(string)))
                                {
                                    throw new Exception(AppResources.BlockIdEmpty);
                                }

                                string BlockID = blockAttributes["Block_ID"].Value<string>();
                                // Block IDs may only contain ASCII letters, digits, hyphen,
                                // underscore and space. "B-12 north" passes, while "B/12" or an
                                // empty string makes the whole listing throw.
                                Regex rg = new Regex("^[a-zA-Z0-9-_ ]+$");
                                if (!rg.IsMatch(BlockID))
                                {
                                    throw new Exception(AppResources.InvalidBlockIdValue);
                                }

                                // A block whose ID is already in the in-memory list shows as "on
                                // device" instead of the server status, so the UI can tell it
                                // apart from blocks that can still be downloaded.
                                if (AppModel.Instance.BlockDetails.Any(bm => bm.BlockID == BlockID))
                                {
                                    blockDetailsModel.Status = "on device";
                                }
                                else
                                {
                                    blockDetailsModel.Status = Status;
                                }


                                #endregion

                                #region Forest & Percent Complete
                                // Every remaining required attribute is checked with
                                // GetAndCheckValue before any value is read, and the error names
                                // the field and the Block ID.
                                if (!blockAttributes.GetAndCheckValue("Forest", typeof(string)))
                                {
                                    throw new Exception(AppResources.BBFeatureService + " {Forest} " + AppResources.BBFieldInBlockID + BlockID + AppResources.BBInvalidEmptyDataErrorMsg);
                                }

                                if (!blockAttributes.GetAndCheckValue("PercentComplete", typeof(double)))
                                {
                                    throw new Exception(AppResources.BBFeatureService + " {PercentComplete} " + AppResources.BBFieldInBlockID + BlockID + AppResources.BBInvalidEmptyDataErrorMsg);
                                }

                                if (!blockAttributes.GetAndCheckValue("BlockPreparedDate", typeof(long)))
                                {
                                    throw new Exception(AppResources.BBFeatureService + " {BlockPreparedDate} " + AppResources.BBFieldInBlockID + BlockID + AppResources.BBInvalidEmptyDataErrorMsg);
                                }

                                if (!blockAttributes.GetAndCheckValue("ServiceURL", typeof(string)))
                                {
                                    throw new Exception(AppResources.BBFeatureService + " {ServiceURL} " + AppResources.BBFieldInBlockID + BlockID + AppResources.BBInvalidEmptyDataErrorMsg);
                                }

                                blockDetailsModel.BlockID = BlockID;
                                blockDetailsModel.Forest = blockAttributes["Forest"].Value<string>();
                                blockDetailsModel.PercentComplete = blockAttributes["PercentComplete"].Value<double>();
                                // BlockPreparedDate arrives as Unix epoch milliseconds; for
                                // example, 86,400,000 becomes one day after the epoch, kept as a
                                // UTC DateTime.
                                blockDetailsModel.BlockPreparedDate = DateTimeOffset.FromUnixTimeMilliseconds(blockAttributes["BlockPreparedDate"].Value<long>()).UtcDateTime;

                                #endregion

                                #region Service URL

                                // ServiceURL is the track feature layer for this block;
                                // GetBlockFromServer later requires it to end in "/0".
                                blockDetailsModel.TracksURL = blockAttributes["ServiceURL"].Value<string>();
                                // The index is assigned and then incremented only for kept rows,
                                // which keeps the indexes contiguous.
                                blockDetailsModel.ListIndex = listIndex;
                                listIndex++;

                                // The stored TracksURL is the value after CheckForSecureURL, so
                                // later track queries use that form.
                                blockDetailsModel.TracksURL = UrlUtility.CheckForSecureURL(blockDetailsModel.TracksURL);

                                #endregion

                                output.Add(blockDetailsModel);
                            }
                            #endregion
                        }
                    }
                }
            }

            return output;
        }

        /// <summary>
        /// Reads the optional base-layer list for one block feature. It looks for an attachment
        /// named BaseLayerURLs.xml and parses it into layer ID → (service URL, whether the layer
        /// draws above the boundary). It returns an empty dictionary when there is no such
        /// attachment or its body is empty. The companyName argument is not read here.
        /// </summary>
        private async Task<Dictionary<string, Tuple<string, bool>>> GetBlockLayerConfigFromServer(string companyName, long blockObjectID)
        {
            Metrics.LogEvent("GetBlockLayerConfigFromServer Called", "blockObjectID", blockObjectID.ToString());

            // Attachments hang off the feature's object ID, for example .../<layer>/57/attachments
            // for object ID 57.
            Uri blockBoundaryFeatureServiceURL = new Uri(UrlUtility.CheckForSecureURL(_appModel.Settings.SERVER_REST_URL) + "/" + blockObjectID.ToString() + "/attachments");
            // "-1" is the marker for "attachment not found", tested once the listing has been
            // scanned.
            string attachmentID = "-1";

            string authToken = await AuthenticationService.Instance.GetAuthenticationToken();
            //first look in attachements to find base layer configuration file basaed on ID: BaseLayerURLs.xml
            Uri url = new Uri(blockBoundaryFeatureServiceURL + "/?f=json&token=" + authToken);
            Metrics.LogEvent("GetBlockLayerConfigFromServer looking for attachments");

            // The listing is read with the shared client; a missing "attachmentInfos" key would
            // fail on the null token.
            using (Stream stream = await _httpClient.GetStreamAsync(url))
            {
                using (StreamReader streamReader = new StreamReader(stream))
                {
                    using (JsonTextReader jsonReader = new JsonTextReader(streamReader))
                    {
                        JsonSerializer serializer = new JsonSerializer();
                        JObject jObjectEntireResponse = serializer.Deserialize<JObject>(jsonReader);
                        //loop through all attachements to find the attachment named BaseLayerURLs.xml. Save that attachment's ID for the next step.
                        foreach (var item in jObjectEntireResponse["attachmentInfos"].Children())
                        {
                            // The name match ignores case, and if several attachments carry that
                            // name the last one listed wins.
                            if (item["name"].Value<string>().ToLowerInvariant() == "baselayerurls.xml")
                            {
                                attachmentID = item["id"].Value<string>();
                            }
                        }
                    }
                }
            };

            // Having no config attachment is normal: the block then simply has no secondary
            // layers.
            if (attachmentID == "-1")
            {
                Metrics.LogEvent("GetBlockLayerConfigFromServer no base layer attachmentID found");
                return new Dictionary<string, Tuple<string, bool>>();
            }

            //now downloade baselayerurl attachment by attachment ID found in previoius step
            Uri baseLayerFeatureServiceURL = new Uri(blockBoundaryFeatureServiceURL + "/" + attachmentID + "/?token=" + authToken);
            string attachmentContentString;

            // A separate decompressing client is created and disposed just for this one string
            // download.
            HttpClientHandler clientHandler = new HttpClientHandler();
            clientHandler.AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate;
            using (HttpClient clientForAttachement = new HttpClient(clientHandler))
            {
                attachmentContentString = await clientForAttachement.GetStringAsync(baseLayerFeatureServiceURL);
                // An empty attachment body also yields an empty dictionary rather than an XML
                // parse error.
                if (string.IsNullOrEmpty(attachmentContentString))
                {
                    Metrics.LogEvent("GetBlockLayerConfigFromServer no base layer attachment response");
                    return new Dictionary<string, Tuple<string, bool>>();
                }
            }

            Dictionary<string, Tuple<string, bool>> output = new Dictionary<string, Tuple<string, bool>>();

            try
            {
                // XML parsing and the attribute reads below sit inside a try block, so a missing
                // ID attribute, a malformed AboveBoundary or a duplicate ID all become one "Failed
                // to parse" exception that carries the inner message.
                XDocument doc = XDocument.Parse(attachmentContentString);
                XElement rootLayer = doc.Root;
                // Only a root named LayerCollection is read; any other root yields an empty
                // dictionary. Child elements other than Layer are skipped.
                if (rootLayer.Name == "LayerCollection")
                {
                    foreach (XElement e in rootLayer.Elements())
                    {
                        if (e.Name == "Layer")
                        {
                            Metrics.LogEvent("GetBlockLayerConfigFromServer adding baselayer", e.Attribute("ID").Value, e.Value.Trim());

                            // AboveBoundary is optional and defaults to false. bool.Parse accepts
                            // "true"/"false" in any case and throws on anything else, such as
                            // "yes".
                            bool aboveBoundary = false;
                            if (e.Attribute("AboveBoundary") != null)
                            {
                                aboveBoundary = bool.Parse(e.Attribute("AboveBoundary").Value);
                            }

                            // For an element <Layer ID="Roads" AboveBoundary="true"> followed by a
                            // URL with surrounding whitespace, the entry is "Roads" → (trimmed
                            // URL, true). Dictionary.Add throws on a repeated ID.
                            output.Add(e.Attribute("ID").Value, new Tuple<string, bool>(e.Value.Trim(), aboveBoundary));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The original error is recorded before being wrapped, since only its message
                // survives in the new exception.
                Metrics.TrackError(e);
                throw new Exception("Failed to parse BaseLayerURLs.xml configuration attachment. \n\n" + e.Message);
            }

            return output;
        }

        /// <summary>
        /// Fills the given block from the server in a fixed order: boundary, base-layer config,
        /// tracks, geo notes, secondary layers, then assignment. Later steps need earlier results:
        /// the config needs the boundary's object ID, and the layers need its extent and geometry.
        /// The block fields are only assigned at the end, so a failure part way through leaves the
        /// block as it was.
        /// </summary>
        private async Task GetBlockFromServer(BlockModel block, IProgress<string> progessReporter)
        {

            // Part of the shared timing state; the boundary timer runs from here until the union
            // below is done.
            GetLayerBoundary.Start();
            Metrics.LogEvent("GetBlockFromServer Called", "BlockID", block.Details.BlockID);

            progessReporter?.Report(AppResources.DownloadingBoundary);

            // The track URL must point at sublayer 0; for example ".../FeatureServer/0" passes and
            // ".../FeatureServer/1" throws.
            if (block.Details.TracksURL.Substring(block.Details.TracksURL.Length - 2) != "/0")
            {
                throw new Exception("Block ID:" + block.Details.BlockID + " " + AppResources.BadTrackURL);
            }

            // Boundary features are matched by Block_ID. A block can have several polygons, which
            // are merged into one geometry below.
            FeatureLayerModel BoundaryModel = await GetBlockBoundaryFromServer(block.Details.BlockID);
            // The union of all boundary parts is later passed to every secondary-layer
            // FeatureModel.
            Esri.ArcGISRuntime.Geometry.Geometry blockBoundaryGeometry = GeometryEngine.Union(BoundaryModel.FeatureModels.Select(x => x.GetGeometryAsGeometry()));

            GetLayerBoundary.Stop();
            long GetLayerBoundaryMs = GetLayerBoundary.ElapsedMilliseconds;



            // An empty result means the ID exists in the listing but has no boundary feature, and
            // the download is aborted.
            if (BoundaryModel.FeatureModels.Count <= 0)
            {
                Metrics.LogEvent("GetBlockFromServer Block not found in block boundary feature service", "BlockID", block.Details.BlockID);
                throw new Exception("Block ID:" + block.Details.BlockID + " " + AppResources.NotFoundBlockBoundary);
            }

            // The object ID of the first boundary feature, found by the service's ObjectIdField
            // name, locates the BaseLayerURLs.xml attachment.
            long blockObjectID = Convert.ToInt64(BoundaryModel.FeatureModels[0].GetAttributesAsKeyValuePair().First(x => x.Key == BoundaryModel.ObjectIdField).Value);


            // An empty dictionary here means no secondary layers are downloaded.
            Dictionary<string, Tuple<string, bool>> BaseLayers = await GetBlockLayerConfigFromServer(_appModel.Settings.COMPANY, blockObjectID);


            progessReporter?.Report(AppResources.DownloadingTracks);


            #region sync GetTracksFromServer

            // Track download resumes after the highest object ID stored last time, so a re-sync
            // only fetches points the server gained since then.
            long lastObjectID = block.Details.LastTrackObjectID;
            // The count uses the same OBJECTID > lastObjectID filter; it drives the percentage and
            // decides whether paging starts at all.
            long totalTracks = await GetTrackCountFromServer(block.Details.TracksURL, lastObjectID);
            // Also validates the track layer's schema, so a mis-configured service fails before
            // any page is requested.
            long maxRecordCount = await GetTrackMaxRecordCountAndValidateFromServer(block.Details);
            // The page size is the smaller of the server's maxRecordCount and 500; a server limit
            // of 1000 gives 500, a limit of 200 gives 200.
            maxRecordCount = maxRecordCount < 500 ? maxRecordCount : 500;
            long tracksReceived = 0;

            // Consecutive-failure counter: the catch throws only once it exceeds 3, so the fifth
            // failure in a row ends the download, and any success resets it.
            int trackRetry = 0;
            int trackMaxRetry = 3;

            GetTrack.Start();
            Metrics.LogEvent("GetBlockFromServer Downloading layer: Tracks");


            List<SyncedTrackFeatureModel> SyncedTracks = new List<SyncedTrackFeatureModel>();

            // With zero new points the loop is skipped and lastObjectID stays unchanged.
            bool downloadMoreTracks = totalTracks > 0;

            while (downloadMoreTracks)
            {
                try
                {
                    // For example, 333 of 1000 received gives 33.3, shown as "33.3%"; on the first
                    // page the value is 0 and no percentage text is shown.
                    double percentageNumber = (double)tracksReceived * 100 / totalTracks;
                    string percentageString = percentageNumber > 0 ? percentageNumber.ToString("###.#") + "%" : "";
                    progessReporter?.Report(AppResources.DownloadingTracks + " " + percentageString);
                    Metrics.LogEvent("GetBlockFromServer - Started GetTracksFromServer", "tracksReceived", tracksReceived.ToString() + " of " + totalTracks.ToString());
                    // Each page asks for points with OBJECTID greater than lastObjectID; the tuple
                    // returns the points, the highest object ID seen, and the transfer-limit flag.
                    Tuple<List<SyncedTrackFeatureModel>, long, bool> result = await GetTracksFromServer(block.Details.TracksURL, lastObjectID, maxRecordCount);
                    Metrics.LogEvent("GetBlockFromServer - Done GetTracksFromServer");


                    // The points are collected here and only copied onto the block after every
                    // other step succeeds.
                    SyncedTracks.AddRange(result.Item1);
                    tracksReceived = SyncedTracks.LongCount();
                    // Moving the cursor to the page's highest object ID is what makes the next
                    // page start after this one; an empty page returns the cursor unchanged.
                    lastObjectID = result.Item2;
                    // Paging continues only while the server reports exceededTransferLimit as true.
                    // A page without that flag, or with it false, ends the loop, whatever
                    // totalTracks said.
                    downloadMoreTracks = result.Item3;
                    // A successful page resets the counter, so the retry limit applies to
                    // consecutive failures only.
                    trackRetry = 0;
                }
                catch (Exception e)
                {
                    Metrics.TrackError(e);
                    // A failed page is retried with the same lastObjectID, because the cursor only
                    // moves after success.
                    if (trackRetry > trackMaxRetry)
                    {
                        Metrics.LogEvent("GetBlockFromServer - Error calling GetTracksFromServer()", "maxRetry", trackMaxRetry.ToString() + " exceeded");
                        throw e;
                    }
                    trackRetry++;
                }
            }
            GetTrack.Stop();
            long GetTrackMs = GetTrack.ElapsedMilliseconds;
            DebugMessageGetTrack = "Time used Get Track :" + GetTrackMs.ToString();
            #endregion

            #region get GeoNotes
            progessReporter?.Report(AppResources.DownloadingGeoNotes);


            // Geo notes are fully downloaded for each of the three geometry-type services; an
            // empty URL setting yields an empty list for that type.
            List<GeoNotesFeatureModel> totalPointGeoNotes = await ValidateAndDownloadGeoNotes(AppModel.Instance.Settings.GEONOTES_POINT_URL);
            List<GeoNotesFeatureModel> totalLineGeoNotes = await ValidateAndDownloadGeoNotes(AppModel.Instance.Settings.GEONOTES_LINE_URL);
            List<GeoNotesFeatureModel> totalPolygonGeoNotes = await ValidateAndDownloadGeoNotes(AppModel.Instance.Settings.GEONOTES_POLYGON_URL);




            #endregion

            #region Get Secondary Layers

            GetSecondayLayer.Start();

            // The boundary extent is grown by OFFLINE_DATA_BUFFER and used as the spatial filter
            // for every secondary-layer query.
            Envelope bufferedExtent = BoundaryModel.GetBufferedExtent(AppModel.Instance.Settings.OFFLINE_DATA_BUFFER);


            //download the other feature layers and create the JSON
            List<FeatureLayerModel> secondaryLayers = new List<FeatureLayerModel>();

            int numberOfBaseLayers = BaseLayers.Count;
            int layerCount = 1;

            // Layers are fetched one after another, in the dictionary's enumeration order, with a
            // "n of total" progress message each.
            foreach (KeyValuePair<string, Tuple<string, bool>> secondaryLayerKVP in BaseLayers)
            {
                Metrics.LogEvent("GetBlockFromServer", "layer", secondaryLayerKVP.Key);
                progessReporter?.Report(AppResources.DownloadingLayer + ": " + secondaryLayerKVP.Key + " " + layerCount.ToString() + " " + AppResources.Of + " " + numberOfBaseLayers.ToString());
                string url = secondaryLayerKVP.Value.Item1;
                // The last path segment of the layer URL must be an integer layer index:
                // ".../MapServer/3" passes, while a trailing slash leaves an empty segment and
                // throws.
                int lastCharacterPosition = url.LastIndexOf('/') + 1;
                string lastCharacterInURL = url.Substring(lastCharacterPosition);
                if (!int.TryParse(lastCharacterInURL, out _))
                {
                    throw new Exception("Block ID:" + block.Details.BlockID + " - " + AppResources.URLNotEndWithInteger + " [" + lastCharacterInURL + "]");
                }

                // Features are selected by the buffered envelope, and the unioned boundary
                // geometry is handed to each FeatureModel.
                FeatureLayerModel layerModel = await GetFeatureLayerModelFromServer(secondaryLayerKVP.Key, secondaryLayerKVP.Value.Item1, bufferedExtent, blockBoundaryGeometry);
                // The draw-order flag from the XML config is copied onto the layer model.
                layerModel.AboveBoundary = secondaryLayerKVP.Value.Item2;

                secondaryLayers.Add(layerModel);

                layerCount++;
            }

            GetSecondayLayer.Stop();
            long GetSecondarMs = GetSecondayLayer.ElapsedMilliseconds;
            DebugMessageSecondayLayer = "Time used Get Seconday Layer :" + GetSecondarMs.ToString();

            #endregion
            progessReporter?.Report(AppResources.SavingDataLocally);

            // From here on the downloaded data replaces the block's boundary and secondary layers.
            block.Boundary = BoundaryModel;
            // New points are appended to the synced tracks already on the block, which is how an
            // incremental sync keeps the older points.
            block.SyncedTracks.AddRange(SyncedTracks);
            if (totalPointGeoNotes != null)
            {
                block.GeoNotes.AddRange(totalPointGeoNotes);
            }
            if (totalLineGeoNotes != null)
            {
                block.GeoNotes.AddRange(totalLineGeoNotes);
            }
            if (totalPolygonGeoNotes != null)
            {
                block.GeoNotes.AddRange(totalPolygonGeoNotes);
            }

            // The merged list is re-sorted by TrackID and then PointIndex so each track's points
            // are in drawing order, whatever order the pages arrived in.
            block.SyncedTracks = block.SyncedTracks.OrderBy(x => x.TrackID).ThenBy(y => y.PointIndex).ToList();

            // The stored cursor is the highest object ID seen, for the next incremental track
            // download.
            block.Details.LastTrackObjectID = lastObjectID;

            block.SecondaryLayers = secondaryLayers;
            Metrics.LogEvent("GetBlockFromServer Success");
        }

        /// <summary>
        /// Downloads every geo note from one service in pages, after validating its schema and
        /// taking its page size. It returns an empty list when the URL is null or empty. Used by
        /// GetBlockFromServer for the point, line and polygon services.
        /// </summary>
        public async Task<List<GeoNotesFeatureModel>> ValidateAndDownloadGeoNotes(string GeoNotesUrl)
        {
            List<GeoNotesFeatureModel> syncedGeoNotes = new List<GeoNotesFeatureModel>();
            //validate geo note service Url for all three type then download


            if (!string.IsNullOrEmpty(GeoNotesUrl))
            {
                // The count uses where=1=1, so it covers every note on the service, not just new
                // ones.
                long geoNotesCount = await GetGeoNotesCountFromServer(GeoNotesUrl);
                // Starting the cursor at -1 makes the first page include every object ID from 0
                // up.
                long lastObjectID = -1;
                // Schema validation happens here as well, so a service missing a required field
                // throws before any page is read.
                long geoNotesMaxRecordCount = await GetGeoNotesMaxRecordCountAndValidateFromServer(GeoNotesUrl);
                geoNotesMaxRecordCount = geoNotesMaxRecordCount < 500 ? geoNotesMaxRecordCount : 500;

                // A zero count skips paging and returns the empty list.
                bool downloadMoreGeoNotes = geoNotesCount > 0;
                long geoNotesReceived = 0;

                int geoNotesRetry = 0;
                int geoNotesMaxRetry = 3;

                // Paging continues only while the server reports exceededTransferLimit as true,
                // the same rule as the track download.
                while (downloadMoreGeoNotes)
                {
                    try
                    {
                        Metrics.LogEvent("ValidateAndDownloadGeoNotes - Started GetGeoNotesFromServer", "geoNotesReceived", geoNotesReceived.ToString() + " of " + geoNotesCount.ToString());
                        Metrics.LogEvent("ValidateAndDownloadGeoNotes", "GeoNotesURL", GeoNotesUrl);
                        // Each page uses OBJECTID > lastObjectID with the capped page size, and
                        // the tuple returns the notes, the highest ID, and the transfer-limit
                        // flag.
                        Tuple<List<GeoNotesFeatureModel>, long, bool> result = await GetGeoNotesFromServer(GeoNotesUrl, lastObjectID, geoNotesMaxRecordCount);

                        Metrics.LogEvent("ValidateAndDownloadGeoNotes - Done GetGeoNotesFromServer");


                        geoNotesReceived = syncedGeoNotes.LongCount();
                        geoNotesRetry = 0;

                        // The cursor is advanced after the notes are added, so a retried page
                        // re-requests from the last good position.
                        syncedGeoNotes.AddRange(result.Item1);
                        downloadMoreGeoNotes = result.Item3;
                        lastObjectID = result.Item2;


                    }
                    catch (Exception e)
                    {
                        Metrics.TrackError(e);
                        // As with tracks, the throw only happens once the counter exceeds 3, so
                        // five consecutive failures end the download.
                        if (geoNotesRetry > geoNotesMaxRetry)
                        {
                            Metrics.LogEvent("ValidateAndDownloadGeoNotes - Error calling GetGeoNotesFromServer()", "maxRetry", geoNotesMaxRetry.ToString() + " exceeded");
                            throw e;
                        }
                        geoNotesRetry++;
                    }
                }
            }

            return syncedGeoNotes;
        }

        #endregion

        /// <summary>
        /// Timers for SyncBlock, which, like those above, keep running totals across calls on this
        /// instance.
        /// </summary>
        private Stopwatch SyncTrack = new Stopwatch();
        private Stopwatch GetBlock = new Stopwatch();
        private Stopwatch EntireProcecss = new Stopwatch();
        string DebugMessageSyncTrack = "";
        string DebugMessageEntire = "";
        string DebugMessageGetBlock = "";
        #region Sync Block
        /// <summary>
        /// Two-way sync of one block. It uploads local geo notes, then unsynced track points with
        /// their sensor zip attachments, then downloads the block again, saves it over the local
        /// copy, and notifies the functions endpoint. The IncompleteUploadingTracks flag is saved
        /// as true before uploads begin and reset once they finish.
        /// </summary>
        public async Task SyncBlock(BlockDetailsModel details, IProgress<string> progessReporter)
        {
            EntireProcecss.Start();
            Metrics.LogEvent("SyncBlock Called", "details.BlockID", details.BlockID);

            // Reachability is checked before anything is read or uploaded, with the same
            // seconds-to-milliseconds timeout as CreateNewBlock.
            if (!await CrossConnectivity.Current.IsRemoteReachable(new Uri(AppModel.Instance.Settings.ARCGIS_PORTAL_URL).Host, new Uri(AppModel.Instance.Settings.ARCGIS_PORTAL_URL).Port, AppModel.Instance.Settings.CONNECTION_TIMEOUT * 1000))
            {
                throw new Exception(AppResources.ArcGISConnectionError);
            }

            //get authentication token
            string AuthenticationToken = await AuthenticationService.Instance.GetAuthenticationToken();

            // License refresh is awaited before loading the block, so a failure there leaves local
            // data untouched.
            await AuthenticationService.Instance.UpdateAndSaveLicense();

            Metrics.LogEvent("SyncBlock got authentication token");

            // Loads the stored block from the database plus its tile packs from disk; the unsynced
            // tracks and geo notes to upload come from this model.
            BlockModel block = await LoadBlockModel(details, progessReporter);
            Metrics.LogEvent("SyncBlock block loaded", "block.Details.BlockID", block.Details.BlockID);

            #region check for unsynced track to upload

            // Batch size shared by geo notes and track points; each pass takes at most this many
            // items.
            int numberToSync = 500;

            int totalTracks = block.UnsyncedTracks.Count;
            int trackRetry = 0;
            int trackMaxRetry = 3;
            int tracksSent = 0;

            // The number of stored geo notes, taken before upload, is the loop bound. The sent
            // counter grows by 500 per pass, so 1,200 notes mean three passes (0, 500, 1000).
            int geoNotesCount = block.GeoNotes.Count;
            int geoNotesRetry = 0;
            int geoNotesMaxRetry = 3;
            int geoNotesSent = 0;
            List<GeoNotesFeatureModel> sentGeoNotes = new List<GeoNotesFeatureModel>();

            // The geo note phase is skipped entirely when the block has no stored notes.
            if (block.GeoNotes.Count > 0)
            {
                // Each pass covers all three geometry types, so a pass can send up to 500 notes of
                // each type.
                while (geoNotesSent < geoNotesCount)
                {
                    try
                    {
                        // Set on every pass before sending; it is saved to the database only after
                        // the loop.
                        block.Details.IncompleteUploadingTracks = true;
                        double percentageNumber = (double)geoNotesSent * 100 / geoNotesCount;

                        string percentageString = percentageNumber > 0 ? percentageNumber.ToString("###.#") + "%" : "";
                        progessReporter?.Report(AppResources.UploadingGeoNotes + " " + percentageString);

                        List<GeoNotesFeatureModel> geoNotesToSync = new List<GeoNotesFeatureModel>();

                        // Type names are compared as GeometryType enum strings, which must equal
                        // the strings stored in NoteGeometryType.
                        List<string> geoTypeList = new List<string>() { GeometryType.Point.ToString(), GeometryType.Polyline.ToString(), GeometryType.Polygon.ToString() };
                        foreach (var geoType in geoTypeList)
                        {
                            // Notes whose IsSyned is 2 are never selected. SendGeoNotesToServer
                            // adds those with 0 and updates those with 1.
                            geoNotesToSync = block.GeoNotes.Where(x => x.NoteGeometryType == geoType && x.IsSyned != 2).Take(numberToSync).ToList();
                            Metrics.LogEvent("SyncBlock - Started SendGeoNotesToServer Sending GeoNotes (" + geoNotesSent.ToString() + " to " + (geoNotesSent + numberToSync).ToString() + ") of " + geoNotesCount.ToString());
                            await SendGeoNotesToServer(geoNotesToSync, geoType);
                            Metrics.LogEvent("SyncBlock - Done SendGeoNotesToServer");
                            // Sent notes are removed from the in-memory list right after their
                            // type succeeds, so a retried pass only resends notes that have not
                            // yet gone.
                            block.GeoNotes.RemoveAll(x => geoNotesToSync.Contains(x));
                            sentGeoNotes.AddRange(geoNotesToSync);
                        }

                        geoNotesRetry = 0;
                        // The counter moves by the batch size, not by the number actually sent.
                        geoNotesSent += numberToSync;
                    }
                    catch (Exception e)
                    {
                        Metrics.TrackError(e);
                        // A failing pass is retried; once the counter exceeds the limit the
                        // exception ends the sync, with the uploaded notes already removed from
                        // memory but not yet from the database.
                        if (geoNotesRetry > trackMaxRetry)
                        {
                            Metrics.LogEvent("SyncBlock - Error calling SendGeoNotesToServer", "maxRetry", geoNotesMaxRetry.ToString() + " exceeded");
                            throw e;
                        }
                        geoNotesRetry++;
                    }
                }

                // Reached only after every pass succeeded; then the flag is cleared and the
                // details saved.
                block.Details.IncompleteUploadingTracks = false;
                _appModel.DatabaseAccessService.SaveBlockDetails(details);


                // Local copies of the uploaded notes are deleted, and the notes are cleared from
                // memory, because the re-download below brings back the server versions.
                _appModel.DatabaseAccessService.DeleteLocalGeoNotes(block, sentGeoNotes);
                block.GeoNotes.Clear();
            }




            // Track upload phase; it runs only when there are locally recorded points not yet
            // sent.
            if (block.UnsyncedTracks.Count > 0)
            {
                Metrics.LogEvent("SyncBlock unsynced tracks detected");

                Dictionary<string, byte[]> sensorDictionary = new Dictionary<string, byte[]>();
                // One sensor package per track: all unsynced points of a TrackID feed one protobuf
                // model, and its zip bytes are stored under that TrackID.
                foreach (var group in block.UnsyncedTracks.GroupBy(x => x.TrackID))
                {
                    //This creates a sensor data protobuf file i.e. SensorDataFile.sensor
                    SensorProtoBufDataModel newSensorProto = new SensorProtoBufDataModel();
                    foreach (UnsyncedTrackFeatureModel unsyncedTrack in group)
                    {
                        newSensorProto.AddDataFromUnsyncedTrack(unsyncedTrack);
                    }

                    // The zips are built once from the full point list before batching, so a track
                    // split across batches still gets all its sensor data in one zip.
                    sensorDictionary.Add(group.Key, newSensorProto.ExportToZip(group.Key));
                }

                //saved block.Details to local storage to set flag IncompleteUploadingTracks = true, so a block sync can pick back up if sent offline
                block.Details.IncompleteUploadingTracks = true;
                // The flag is saved before the first batch, so it stays true in the database if
                // the upload stops part way.
                _appModel.DatabaseAccessService.SaveBlockDetails(details);

                SyncTrack.Start();
                // The bound is the count taken before uploading, and the counter grows by 500 per
                // batch; for example, 1,100 points take three batches.
                while (tracksSent < totalTracks)
                {
                    try
                    {
                        double percentageNumber = (double)tracksSent * 100 / totalTracks;
                        string percentageString = percentageNumber > 0 ? percentageNumber.ToString("###.#") + "%" : "";
                        progessReporter?.Report(AppResources.UploadingTracks + " " + percentageString);


                        // Each batch is the first 500 remaining points; successful batches are
                        // removed below, so the next Take picks up the rest.
                        List<UnsyncedTrackFeatureModel> tracksToSync = block.UnsyncedTracks.Take(numberToSync).ToList();
                        Metrics.LogEvent("SyncBlock() - Started SendTracksToServer Sending tracks (" + tracksSent.ToString() + " to " + (tracksSent + numberToSync).ToString() + ") of " + totalTracks.ToString());


                        await SendTracksToServer(tracksToSync, block.Details.TracksURL, sensorDictionary);
                        Metrics.LogEvent("SyncBlock() - Done SendTracksToServer");

                        // Points leave the in-memory list and the database only after the server
                        // accepted the batch; a failed batch keeps them for the retry.
                        block.UnsyncedTracks.RemoveAll(x => tracksToSync.Contains(x));
                        _appModel.DatabaseAccessService.DeleteUnsyncedTracks(block, tracksToSync);                    //after every sucessful set backup we make sure to delete the tracks from the local data base

                        trackRetry = 0;
                        // The retry counter is reset after every accepted batch, so the limit only
                        // counts consecutive failures.
                        tracksSent += numberToSync;
                    }
                    catch (Exception e)
                    {
                        Metrics.TrackError(e);

                        // The check is strictly greater than 3, so the fifth consecutive failure
                        // aborts the sync with the flag still true in the database.
                        if (trackRetry > trackMaxRetry)
                        {
                            Metrics.LogEvent("SyncBlock - Error calling SendTracksToServer", "maxRetry", trackMaxRetry.ToString() + " exceeded");
                            throw e;
                        }
                        trackRetry++;
                    }
                }

                SyncTrack.Stop();
                long SyncTrackMs = SyncTrack.ElapsedMilliseconds;
                DebugMessageSyncTrack = "Time used Sync Track :" + SyncTrackMs.ToString();

                // Cleared and saved only after all batches succeeded.
                block.Details.IncompleteUploadingTracks = false;
                _appModel.DatabaseAccessService.SaveBlockDetails(details);

            }
            #endregion

            #region Overwrite local db
            GetBlock.Start();
            // Re-downloads boundary, new track points, geo notes and layers into the same block
            // model, now including the points just uploaded.
            await GetBlockFromServer(block, progessReporter);
            GetBlock.Stop();
            long GetBlockMs = GetBlock.ElapsedMilliseconds;
            DebugMessageGetBlock = "Time used Get Block :" + GetBlockMs.ToString();

            #endregion

            #region Update everuthing else

            // Points that were sent were already removed batch by batch; this also empties the
            // list when there were none, before the final save.
            block.UnsyncedTracks.Clear();                                                                         //all unsynced tracks are synced
            block.Details.UnsyncedGeoNotesCount = 0;                                                          //set count to 0
            block.Details.UnsyncedTrackCount = 0;                                                             //set count to 0
            block.Details.DateEdited = DateTime.UtcNow;                                                           //save last sync time as the edit date time
            #endregion

            // The final save writes the refreshed block over the stored one; it happens only if
            // every step above succeeded.
            _appModel.DatabaseAccessService.SaveBlock(block);                                                     //final save of the block, overwriting the previous version

            Metrics.LogEvent("SyncBlock Returning");
            EntireProcecss.Stop();
            long entire = EntireProcecss.ElapsedMilliseconds;
            DebugMessageEntire = "Time used entire process :" + entire.ToString();
            // After the save, a GET to NotifyBlocksSynchronized passes the block service URL and
            // this block's ID; the response text is only logged.
            Uri url = new Uri(_appModel.Settings.FUNCTIONS_URL + "/NotifyBlocksSynchronized?code=YOUR_FUNCTION_KEY&blocksUrl=" + _appModel.Settings.SERVER_REST_URL + "&blockIds=" + details.BlockID);
            var response = await _httpClient.GetAsync(url);
            string content = await response.Content.ReadAsStringAsync();
            Metrics.LogEvent("NotifyBlocksSynchronized: " + content);
        }
        #endregion

        #region Local Database Accesss

        /// <summary>
        /// Passes a buffer area model straight to the database for the given block.
        /// </summary>
        public void SaveBufferAreaModel(BlockDetailsModel blockDetails, BufferAreaModel model)
        {
            _appModel.DatabaseAccessService.SaveBufferAreaModel(blockDetails, model);
        }

        /// <summary>
        /// Stores one recorded track point locally; SyncBlock later reads these as the block's
        /// UnsyncedTracks.
        /// </summary>
        public void SaveUnsyncedTracksToLocalDB(BlockDetailsModel blockDetails, UnsyncedTrackFeatureModel newUnsyncedTrack)
        {
            Metrics.LogEvent("SaveUnsyncedTracksToLocalDB Called", "BlockID", blockDetails.BlockID);

            _appModel.DatabaseAccessService.SaveUnsyncedTracks(blockDetails, newUnsyncedTrack);

            Metrics.LogEvent("SaveUnsyncedTracksToLocalDB Success");
        }

        /// <summary>
        /// Inserts or updates one geo note locally; the log events reuse the track-saving names.
        /// </summary>
        public void SaveGeoNotesToLocalDB(BlockDetailsModel blockDetails, GeoNotesFeatureModel newGeoNotes)
        {
            Metrics.LogEvent("SaveUnsyncedTracksToLocalDB Called", "BlockID", blockDetails.BlockID);

            _appModel.DatabaseAccessService.SaveOrUpdateGeoNotes(blockDetails, newGeoNotes);

            Metrics.LogEvent("SaveUnsyncedTracksToLocalDB Success");
        }
        #endregion

        #region Privates

        #region ESRI Layer Queries
        /// <summary>
        /// Fetches one page of track points after lastObjectID. It validates the error, the schema
        /// and the presence of each feature's attributes and geometry. It returns (points, highest
        /// object ID seen, transfer-limit flag) for the paging loop in GetBlockFromServer.
        /// </summary>
        private async Task<Tuple<List<SyncedTrackFeatureModel>, long, bool>> GetTracksFromServer(string trackServiceURL, long lastObjectID, long maxRecordCount)
        {
            Metrics.LogEvent("GetTracksFromServer Called", "trackServiceURL", trackServiceURL);
            Metrics.LogEvent("GetTracksFromServer Called", "lastObjectID", lastObjectID.ToString());

            Stopwatch sw = new Stopwatch();
            sw.Start();

            bool trasnferLimitExceeded = false;
            List<SyncedTrackFeatureModel> output = new List<SyncedTrackFeatureModel>();

            string authToken = await AuthenticationService.Instance.GetAuthenticationToken();

            // The query sorts by OBJECTID and filters OBJECTID > lastObjectID; the sort keeps the
            // pages contiguous. outSR=102100 returns point x/y in Web Mercator, and
            // resultRecordCount is the capped page size.
            Uri url = new Uri(UrlUtility.CheckForSecureURL(trackServiceURL) + "/query?f=json&orderByFields=OBJECTID&where=OBJECTID>" + lastObjectID.ToString() + "&outFields=OBJECTID%2CTrackID%2CPointIndex%2CUserID%2CDateUTC&returnGeometry=true&outSR=102100&resultRecordCount=" + maxRecordCount.ToString() + "&token=" + authToken);

            using (Stream stream = await _httpClient.GetStreamAsync(url))
            {
                using (StreamReader streamReader = new StreamReader(stream))
                {
                    using (JsonTextReader jsonReader = new JsonTextReader(streamReader))
                    {
                        JsonSerializer serializer = new JsonSerializer();
                        JObject jObjectFeatures = serializer.Deserialize<JObject>(jsonReader);

                        // A missing exceededTransferLimit key counts as false and ends paging
                        // after this page.
                        if (jObjectFeatures["exceededTransferLimit"]?.Value<bool>() == true)
                        {
                            Metrics.LogEvent("GetTracksFromServer Max Transfer Limit Exceeded");
                            trasnferLimitExceeded = true;
                        }


                        #region Error Checks
                        // The transfer flag is read before the error check, but an error response
                        // still throws before any data is returned.
                        if (jObjectFeatures["error"] != null)
                        {
                            Metrics.LogEvent("GetTracksFromServer Error", "Error", jObjectFeatures["error"].ToString());
                            throw new Exception(AppResources.ErrorFromServerMsg + " \n" + jObjectFeatures["error"].ToString());
                        }
                        if (jObjectFeatures["fields"] == null)
                        {
                            throw new Exception(AppResources.TrackServiceNotContainDataField);
                        }

                        // The same five-field schema as
                        // GetTrackMaxRecordCountAndValidateFromServer, checked again on every
                        // page.
                        Dictionary<string, string> expectedFields = new Dictionary<string, string>();
                        expectedFields.Add("OBJECTID", "esriFieldTypeOID");
                        expectedFields.Add("TrackID", "esriFieldTypeString");
                        expectedFields.Add("PointIndex", "esriFieldTypeInteger");
                        expectedFields.Add("UserID", "esriFieldTypeString");
                        expectedFields.Add("DateUTC", "esriFieldTypeDate");

                        Dictionary<string, string> receivedFields = new Dictionary<string, string>();
                        // As in the listing query, a duplicated field name makes Dictionary.Add
                        // throw.
                        foreach (var childField in jObjectFeatures["fields"].Children())
                        {
                            receivedFields.Add(childField["name"].ToString(), childField["type"].ToString());
                        }

                        foreach (var kvp in expectedFields)
                        {
                            if (!receivedFields.ContainsKey(kvp.Key))
                            {
                                throw new Exception(AppResources.TrackServiceNotContain + " {" + kvp.Key + "} " + AppResources.Field + " \n\n" + AppResources.ContactGISAdministrator);
                            }
                            else if (receivedFields[kvp.Key] != kvp.Value)
                            {
                                throw new Exception(AppResources.ThisTrackService + " {" + kvp.Key + "} " + AppResources.TFFieldNotRightDataType + " {" + kvp.Value + "}.\n\n" + AppResources.ContactGISAdministrator);
                            }
                        }

                        if (jObjectFeatures["features"] == null)
                        {
                            throw new Exception(AppResources.TFNoDataFound);
                        }

                        #endregion

                        // A single feature without attributes or geometry aborts the whole page,
                        // which the caller then retries.
                        foreach (var track in jObjectFeatures["features"].Children())
                        {
                            if (track["attributes"] == null)
                            {
                                throw new Exception(AppResources.TFNoAttribute);
                            }

                            JToken trackAttributes = track["attributes"];

                            if (track["geometry"] == null)
                            {
                                throw new Exception(AppResources.TFNoGeometryData);
                            }

                            JToken trackGeometry = track["geometry"];


                            long ObjID = trackAttributes["OBJECTID"].Value<long>();
                            // A running maximum over the page, so the returned cursor is correct
                            // even if the rows come back out of order.
                            lastObjectID = ObjID > lastObjectID ? ObjID : lastObjectID;

                            // Points are read as x/y only; a non-point geometry has no "x" key and
                            // fails on the null token.
                            double x = track["geometry"]["x"].Value<double>();
                            double y = track["geometry"]["y"].Value<double>();

                            long objectID = trackAttributes["OBJECTID"].Value<long>();
                            string trackID = trackAttributes["TrackID"].Value<string>();
                            int pointIndex = trackAttributes["PointIndex"].Value<int>();
                            string userID = trackAttributes["UserID"].Value<string>();
                            // DateUTC is epoch milliseconds but is converted to the device's local
                            // time before it is stored.
                            DateTime dateTimeUTC = DateTimeOffset.FromUnixTimeMilliseconds(trackAttributes["DateUTC"].Value<long>()).LocalDateTime;

                            output.Add(new SyncedTrackFeatureModel(x, y, objectID, trackID, pointIndex, userID, dateTimeUTC));


                        }
                    }
                }
            }

            sw.Stop();
            Metrics.LogEvent("GetTracksFromServer Success", "Time to download + convert features", sw.ElapsedMilliseconds.ToString());
            Metrics.LogEvent("GetTracksFromServer Success", "Number of features", output.Count.ToString());


            // The incoming lastObjectID comes back unchanged when the page is empty.
            return new Tuple<List<SyncedTrackFeatureModel>, long, bool>(output, lastObjectID, trasnferLimitExceeded);
        }
        /// <summary>
        /// Fetches one page of geo notes after lastObjectID with all fields. It keeps each geometry
        /// as its raw JSON text and returns (notes, highest object ID, transfer-limit flag) for
        /// ValidateAndDownloadGeoNotes.
        /// </summary>
        private async Task<Tuple<List<GeoNotesFeatureModel>, long, bool>> GetGeoNotesFromServer(string geoNotesServiceURL, long lastObjectID, long maxRecordCount)
        {
            Metrics.LogEvent("GetGeoNotesFromServer Called", "geoNotesServiceURL", geoNotesServiceURL);
            Stopwatch sw = new Stopwatch();
            sw.Start();
            bool trasnferLimitExceeded = false;
            List<GeoNotesFeatureModel> output = new List<GeoNotesFeatureModel>();

            string authtoken = await AuthenticationService.Instance.GetAuthenticationToken();
            // Same paging scheme as tracks: sorted by OBJECTID, filtered by OBJECTID >
            // lastObjectID, and limited to the capped page size, with all fields returned.
            Uri url = new Uri(UrlUtility.CheckForSecureURL(geoNotesServiceURL) + "/query?f=json&orderByFields=OBJECTID&where=OBJECTID>" + lastObjectID.ToString() + "&outFields=*&returnGeometry=true&outSR=102100&resultRecordCount=" + maxRecordCount.ToString() + "&token=" + authtoken);

            using (Stream stream = await _httpClient.GetStreamAsync(url))
            {
                using (StreamReader streamReader = new StreamReader(stream))
                {
                    JsonTextReader jsonReader = new JsonTextReader(streamReader);
                    JsonSerializer serializer = new JsonSerializer();
                    JObject jsonResult = serializer.Deserialize<JObject>(jsonReader);


                    // A missing flag counts as false and stops paging; the log text reuses the
                    // track method's name.
                    if (jsonResult["exceededTransferLimit"]?.Value<bool>() == true)
                    {
                        Metrics.LogEvent("GetTracksFromServer Max Transfer Limit Exceeded");
                        trasnferLimitExceeded = true;
                    }

                    // Unlike the track query, this response is not checked for an "error" object
                    // or a fields list before features are read.
                    foreach (var child in jsonResult["features"].Children())
                    {
                        if (child["attributes"] == null)
                        {
                            throw new Exception(AppResources.ThisGeoNotesService + ": " + geoNotesServiceURL + " " + AppResources.GNNoAttribute);
                        }

                        JToken childAtrributes = child["attributes"];


                        #region validate geometry data
                        if (child["geometry"] == null)
                        {
                            throw new Exception(AppResources.ThisGeoNotesService + ": " + geoNotesServiceURL + " " + AppResources.GNNoGeometryData);
                        }

                        // The geometry JSON is kept as text and handed to GeoNotesFeatureModel,
                        // which can hold points, lines and polygons alike.
                        string geometryData = child["geometry"].ToString();
                        #endregion
                        #region server data
                        long objectId = childAtrributes["OBJECTID"].Value<long>();
                        // A running maximum of object IDs becomes the next page's cursor.
                        lastObjectID = objectId > lastObjectID ? objectId : lastObjectID;

                        string globalID = childAtrributes["GlobalID"].Value<string>();
                        string noteID = childAtrributes["NoteID"].Value<string>();
                        string userID = childAtrributes["UserID"].Value<string>();
                        string noteType = childAtrributes["NoteType"].Value<string>();
                        string comment = childAtrributes["Comment"].Value<string>();
                        short deletedFlag = childAtrributes["Deleted"].Value<short>();
                        // The epoch milliseconds are turned into a local DateTime, which is then
                        // stored as a DateTimeOffset carrying the device's offset.
                        DateTimeOffset DateUTC = DateTimeOffset.FromUnixTimeMilliseconds(childAtrributes["DateUTC"].Value<long>()).LocalDateTime;
                        #endregion
                        output.Add(new GeoNotesFeatureModel(globalID, objectId, noteType, userID, DateUTC, comment, noteID, deletedFlag, geometryData));
                    }

                }

            }


            Metrics.LogEvent("GetGeoNotesFromServer Done", "geoNotesServiceURL", geoNotesServiceURL);

            return new Tuple<List<GeoNotesFeatureModel>, long, bool>(output, lastObjectID, trasnferLimitExceeded);
        }
        /// <summary>
        /// Returns how many track points have an object ID above lastObjectID. It throws when the
        /// server reports an error or the count is missing. The -1 initial value is never returned
        /// on a successful path.
        /// </summary>
        private async Task<long> GetTrackCountFromServer(string trackServiceURL, long lastObjectID)
        {
            Metrics.LogEvent("GetTrackCountServer Called", new Dictionary<string, string>() {
                { "trackServiceURL", trackServiceURL },
                { "lastObjectID", lastObjectID.ToString() }
            });

            string authToken = await AuthenticationService.Instance.GetAuthenticationToken();

            long count = -1;
            // returnCountOnly makes the server answer with just {"count": n} instead of features.
            Uri url = new Uri(UrlUtility.CheckForSecureURL(trackServiceURL) + "/query?f=json&returnCountOnly=true&where=OBJECTID>" + lastObjectID.ToString() + "&token=" + authToken);
            using (Stream stream = await _httpClient.GetStreamAsync(url))
            {
                using (StreamReader streamReader = new StreamReader(stream))
                {
                    using (JsonTextReader jsonReader = new JsonTextReader(streamReader))
                    {
                        JsonSerializer serializer = new JsonSerializer();
                        JObject jObjectCount = serializer.Deserialize<JObject>(jsonReader);

                        if (jObjectCount["error"] != null)
                        {
                            Metrics.LogEvent("GetTrackCountServer Error", "Error", jObjectCount["error"].ToString());
                            throw new Exception(AppResources.ErrorFromServerMsg + "\n" + jObjectCount["error"].ToString());
                        }

                        // A response without "count" is treated as an error rather than as zero.
                        if (jObjectCount["count"] == null)
                        {
                            throw new Exception(AppResources.NoCountInResponse);
                        }

                        count = jObjectCount["count"].Value<long>();
                    }
                }
            }


            Metrics.LogEvent("GetTrackCountServer Success", "count", count.ToString());

            return count;
        }
        /// <summary>
        /// Counts every geo note on the service using where=1=1; the count gates paging in
        /// ValidateAndDownloadGeoNotes.
        /// </summary>
        private async Task<long> GetGeoNotesCountFromServer(string geoNotesURL)
        {
            Metrics.LogEvent("GetGeoNotesCountFromServer Called", "geoNotesURL", geoNotesURL);

            string authToken = await AuthenticationService.Instance.GetAuthenticationToken();

            long count = -1;
            // No object ID filter is used, since geo notes are always downloaded in full.
            Uri url = new Uri(UrlUtility.CheckForSecureURL(geoNotesURL) + "/query?f=json&returnCountOnly=true&where=1=1&token=" + authToken);
            using (Stream stream = await _httpClient.GetStreamAsync(url))
            {
                using (StreamReader streamReader = new StreamReader(stream))
                {
                    using (JsonTextReader jsonReader = new JsonTextReader(streamReader))
                    {
                        JsonSerializer serializer = new JsonSerializer();
                        JObject jObjectCount = serializer.Deserialize<JObject>(jsonReader);

                        if (jObjectCount["error"] != null)
                        {
                            Metrics.LogEvent("GetTrackCountServer Error", "Error", jObjectCount["error"].ToString());
                            throw new Exception(AppResources.ErrorFromServerMsg + "\n" + jObjectCount["error"].ToString());
                        }

                        if (jObjectCount["count"] == null)
                        {
                            throw new Exception(AppResources.NoCountInResponse);
                        }

                        count = jObjectCount["count"].Value<long>();
                    }
                }
            }


            Metrics.LogEvent("GetTrackCountServer Success", "count", count.ToString());

            return count;
        }
        /// <summary>
        /// Reads the track layer's metadata and returns its maxRecordCount. It throws when the
        /// server reports an error, the limit or fields are missing, or any of the five required
        /// fields is absent or of the wrong type; the messages name the block.
        /// </summary>
        private async Task<long> GetTrackMaxRecordCountAndValidateFromServer(BlockDetailsModel blockDetails)
        {
            Metrics.LogEvent("GetMaxRecordCountFromServer Called", "trackServiceURL", blockDetails.TracksURL);

            long maxRecordCount = -1;
            string authToken = await AuthenticationService.Instance.GetAuthenticationToken();

            // The layer URL with "/?f=json" returns the layer description, including
            // maxRecordCount and its fields.
            Uri url = new Uri(UrlUtility.CheckForSecureURL(blockDetails.TracksURL) + "/?f=json" + "&token=" + authToken);
            using (Stream stream = await _httpClient.GetStreamAsync(url))
            {
                using (StreamReader streamReader = new StreamReader(stream))
                {
                    using (JsonTextReader jsonReader = new JsonTextReader(streamReader))
                    {
                        JsonSerializer serializer = new JsonSerializer();
                        JObject jObjectResult = serializer.Deserialize<JObject>(jsonReader);

                        #region sync check for maxRecordCount
                        // The checks run in a fixed order: server error, then maxRecordCount, then
                        // fields, then each required field.
                        if (jObjectResult["error"] != null)
                        {
                            Metrics.LogEvent("GetMaxRecordCountFromServer Error", "Error", jObjectResult["error"].ToString());
                            throw new Exception(AppResources.ErrorQueryBlock + " " + blockDetails.BlockID + ". " + AppResources.ResponseFromServer + "\n" + jObjectResult["error"].ToString());
                        }
                        if (jObjectResult["maxRecordCount"] == null)
                        {
                            throw new Exception(AppResources.ErrorQueryBlock + " " + blockDetails.BlockID + ". " + AppResources.NoMaxRecordCountInResponse + "\n\n" + AppResources.ContactGISAdministrator);
                        }

                        // The value is not bounded here; callers cap it at 500.
                        maxRecordCount = jObjectResult["maxRecordCount"].Value<long>();

                        if (jObjectResult["fields"] == null)
                        {
                            throw new Exception(AppResources.ErrorQueryBlock + " " + blockDetails.BlockID + ". " + AppResources.NoFieldInResponse + "\n\n" + AppResources.ContactGISAdministrator);
                        }
                        #endregion

                        // The required track schema matches the fields GetTracksFromServer reads
                        // from each feature.
                        Dictionary<string, string> expectedFields = new Dictionary<string, string>();
                        expectedFields.Add("OBJECTID", "esriFieldTypeOID");
                        expectedFields.Add("TrackID", "esriFieldTypeString");
                        expectedFields.Add("PointIndex", "esriFieldTypeInteger");
                        expectedFields.Add("UserID", "esriFieldTypeString");
                        expectedFields.Add("DateUTC", "esriFieldTypeDate");

                        Dictionary<string, string> receivedFields = new Dictionary<string, string>();
                        foreach (var child in jObjectResult["fields"].Children())
                        {
                            receivedFields.Add(child["name"].ToString(), child["type"].ToString());
                        }

                        foreach (var kvp in expectedFields)
                        {
                            if (!receivedFields.ContainsKey(kvp.Key))
                            {
                                throw new Exception(AppResources.Block + " " + blockDetails.BlockID + " " + AppResources.TrackServiceNotContain + " {" + kvp.Key + "} " + AppResources.Field + "\n\n" + AppResources.ContactGISAdministrator);
                            }
                            else if (receivedFields[kvp.Key] != kvp.Value)
                            {
                                throw new Exception(AppResources.Block + " " + blockDetails.BlockID + " " + AppResources.ThisTrackService + " {" + kvp.Key + "} " + AppResources.TFFieldNotRightDataType + " {" + kvp.Value + "}.\n\n" + AppResources.ContactGISAdministrator);
                            }
                        }
                    }
                }
            }


            Metrics.LogEvent("GetMaxRecordCountFromServer Success", "MaxRecordCount", maxRecordCount.ToString());
            return maxRecordCount;
        }

        /// <summary>
        /// Reads a geo notes layer's metadata, checks the eight fields it needs with their ArcGIS
        /// types, and returns its maxRecordCount, which ValidateAndDownloadGeoNotes caps at 500.
        /// </summary>
        public async Task<long> GetGeoNotesMaxRecordCountAndValidateFromServer(string GeoNotesFeatureServiceUrl)
        {
            long maxRecordCount = -1;
            string authToken = await AuthenticationService.Instance.GetAuthenticationToken();

            Uri url = new Uri(UrlUtility.CheckForSecureURL(GeoNotesFeatureServiceUrl) + "/?f=json" + "&token=" + authToken);
            using (Stream stream = await _httpClient.GetStreamAsync(url))
            {
                using (StreamReader streamReader = new StreamReader(stream))
                {
                    using (JsonTextReader jsonReader = new JsonTextReader(streamReader))
                    {
                        JsonSerializer serializer = new JsonSerializer();
                        JObject jObjectResult = serializer.Deserialize<JObject>(jsonReader);

                        // The server error is checked first, before the fields are read.
                        if (jObjectResult["error"] != null)
                        {
                            Metrics.LogEvent("GetGeoNotesMaxRecordCountAndValidateFromServer Error", "Error", jObjectResult["error"].ToString());
                            throw new Exception(AppResources.ErrorQueryGeoNotes + " " + GeoNotesFeatureServiceUrl + ". " + AppResources.ResponseFromServer + "\n" + jObjectResult["error"].ToString());
                        }

                        Dictionary<string, string> expectedFields = new Dictionary<string, string>();
                        expectedFields.Add("OBJECTID", "esriFieldTypeOID");
                        expectedFields.Add("GlobalID", "esriFieldTypeGlobalID");
                        expectedFields.Add("NoteID", "esriFieldTypeString");
                        expectedFields.Add("UserID", "esriFieldTypeString");
                        expectedFields.Add("NoteType", "esriFieldTypeString");
                        expectedFields.Add("Deleted", "esriFieldTypeSmallInteger");
                        expectedFields.Add("DateUTC", "esriFieldTypeDate");
                        expectedFields.Add("Comment", "esriFieldTypeString");

                        Dictionary<string, string> receivedFields = new Dictionary<string, string>();
                        // The field list is read without a prior presence check.
                        foreach (var child in jObjectResult["fields"].Children())
                        {
                            receivedFields.Add(child["name"].ToString(), child["type"].ToString());
                        }

                        foreach (var kvp in expectedFields)
                        {
                            if (!receivedFields.ContainsKey(kvp.Key))
                            {
                                throw new Exception(AppResources.ThisGeoNotesService + ": " + GeoNotesFeatureServiceUrl + " " + AppResources.DoesNotContain + " {" + kvp.Key + "} " + AppResources.Field + "\n\n" + AppResources.ContactGISAdministrator);
                            }
                            else if (receivedFields[kvp.Key] != kvp.Value)
                            {
                                throw new Exception(AppResources.ThisGeoNotesService + ": " + GeoNotesFeatureServiceUrl + ", {" + kvp.Key + "} " + AppResources.GNFieldNotRightDataType + " {" + kvp.Value + "}.\n\n" + AppResources.ContactGISAdministrator);
                            }
                        }

                        #region sync check for maxRecordCount
                        // Here the record limit is checked after the schema, the reverse of the
                        // track version.
                        if (jObjectResult["maxRecordCount"] == null)
                        {
                            throw new Exception(AppResources.ErrorQueryGeoNotes + " " + GeoNotesFeatureServiceUrl + ". " + AppResources.NoMaxRecordCountInResponse + "\n\n" + AppResources.ContactGISAdministrator);
                        }

                        maxRecordCount = jObjectResult["maxRecordCount"].Value<long>();
                        #endregion
                    }
                }
            }

            return maxRecordCount;
        }
        #endregion


        /// <summary>
        /// Uploads one batch of track points as new features on the track layer. The point with
        /// PointIndex 0 of each track gets that track's sensor zip attached when the layer allows
        /// attachments. It throws if any edit result reports errors, which triggers the retry in
        /// SyncBlock.
        /// </summary>
        private async Task SendTracksToServer(List<UnsyncedTrackFeatureModel> tracks, string tracksURL, Dictionary<string, byte[]> sensorDictionary)
        {
            Metrics.LogEvent("SendTracksToServer Called", new Dictionary<string, string>() {
                { "tracks.count", tracks.Count().ToString() },
                { "tracksURL", tracksURL }
            });

            Uri featureLayerUrl = new Uri(tracksURL);

            Metrics.LogEvent("SendTracksToServer - Starting LoadAsync");
            // The table is created and loaded for every batch, so each retry starts from a fresh
            // table with no pending edits.
            ServiceFeatureTable trackFeatureTable = new ServiceFeatureTable(featureLayerUrl);
            await trackFeatureTable.LoadAsync();
            Metrics.LogEvent("SendTracksToServer - Done LoadAsync");


            List<Feature> newFeatures = new List<Feature>();
            foreach (UnsyncedTrackFeatureModel track in tracks)
            {
                // The model supplies its own attributes and geometry; the created feature is cast
                // to ArcGISFeature so attachments can be added.
                ArcGISFeature feat = trackFeatureTable.CreateFeature(track.GetAttributesAsKeyValuePair(), track.GetGeometryAsGeometry()) as ArcGISFeature;


                // Only the first point of a track carries the sensor zip, so each track gets one
                // attachment on the server, and only when the layer allows attachment edits.
                if (feat.CanEditAttachments && Convert.ToInt32(feat.Attributes["PointIndex"]) == 0)
                {
                    Metrics.LogEvent("SendTracksToServer - Attaching SensorData.zip");
                    string trackID = Convert.ToString(feat.Attributes["TrackID"]);

                    //This converts the backed up protobuf to a byte[]
                    byte[] zipToArray = sensorDictionary[trackID].ToArray();
                    // The attachment is added to the local feature before AddFeaturesAsync, so it
                    // is sent together with the feature in ApplyEditsAsync.
                    await feat.AddAttachmentAsync("SensorData.zip", "application/zip", zipToArray);
                }
                newFeatures.Add(feat);
            }

            Metrics.LogEvent("SendTracksToServer - Starting AddFeaturesAsync");
            // Adding features only stages local edits; nothing reaches the server until
            // ApplyEditsAsync.
            await trackFeatureTable.AddFeaturesAsync(newFeatures);
            Metrics.LogEvent("SendTracksToServer - Done AddFeaturesAsync");

            #region added ApplyEditsAsync log
            Metrics.LogEvent("SendTracksToServer - Starting ApplyEditsAsync");
            // Pushes all staged adds and attachments in one call and returns one result per edit.
            IReadOnlyList<EditResult> result = await trackFeatureTable.ApplyEditsAsync();
            Metrics.LogEvent("SendTracksToServer - Done ApplyEditsAsync");

            // The first result with errors aborts; the batch stays in the local list and database,
            // so SyncBlock sends it again.
            foreach (EditResult r in result)
            {
                if (r.CompletedWithErrors)
                {
                    Metrics.LogEvent("SendTracksToServer CompletedWithErrors", "r", r.ToString());
                    throw new Exception(AppResources.ErrorInSendingTracks);
                }
            }
            #endregion

            Metrics.LogEvent("BlockManagementService.SendTracksToServer() Returning");
        }

        /// <summary>
        /// Sends one type's batch of geo notes to its layer. Notes with IsSyned 0 are added as new
        /// features, and notes with IsSyned 1 are matched on the server by NoteID and updated with
        /// local geometry, comment, type, deleted flag and date. All edits are pushed together and
        /// the call throws if any result reports errors.
        /// </summary>
        private async Task SendGeoNotesToServer(List<GeoNotesFeatureModel> geoNotes, string geoNoteType)
        {
            Metrics.LogEvent("SendGeoNotesToServer Called", "geoNotesURL", AppModel.Instance.Settings.GEONOTES_POINT_URL);

            // Starts with the point layer and switches only for Polyline or Polygon, so any other
            // type string goes to the point layer.
            Uri featureLayerUrl = new Uri(AppModel.Instance.Settings.GEONOTES_POINT_URL);

            if (geoNoteType == GeometryType.Polyline.ToString())
            {
                featureLayerUrl = new Uri(AppModel.Instance.Settings.GEONOTES_LINE_URL);
            }
            else if (geoNoteType == GeometryType.Polygon.ToString())
            {
                featureLayerUrl = new Uri(AppModel.Instance.Settings.GEONOTES_POLYGON_URL);
            }

            // Loaded for every call, even when the batch is empty, so each pass touches all three
            // layers.
            ServiceFeatureTable geoNotesFeatureTable = new ServiceFeatureTable(featureLayerUrl);

            Metrics.LogEvent("SendGeoNotesToServer - Starting LoadAsync", "geometryType", geoNoteType);
            await geoNotesFeatureTable.LoadAsync();
            Metrics.LogEvent("SendGeoNotesToServer - Done LoadAsync", "geometryType", geoNoteType);

            Metrics.LogEvent("SendGeoNotesToServer - Starting AddFeaturesAsync or UpdateFeatureAsync", "geometryType", geoNoteType);
            // New notes are staged one by one with AddFeatureAsync and sent in the ApplyEditsAsync
            // call below.
            foreach (GeoNotesFeatureModel geonote in geoNotes.Where(x => x.IsSyned == 0))
            {
                if (geonote.IsSyned == 0)         // We will add a new geonote
                {
                    ArcGISFeature feat = geoNotesFeatureTable.CreateFeature(geonote.GetAttributesAsKeyValuePair(), geonote.GetGeometryAsGeometry()) as ArcGISFeature;
                    await geoNotesFeatureTable.AddFeatureAsync(feat);
                }
            }
            Metrics.LogEvent("SendGeoNotesToServer - Done AddFeaturesAsync or UpdateFeatureAsync", "geometryType", geoNoteType);


            //build the update statement and load the features. issyned =1 
            List<string> GeoNoteIDs = new List<string>();
            // Notes already on the server (IsSyned 1) are not added again; their IDs feed one
            // query that fetches the server copies.
            foreach (GeoNotesFeatureModel geonote in geoNotes.Where(x => x.IsSyned == 1))
            {
                // Single quotes are doubled for the SQL-style where clause; an ID of b'c becomes
                // b''c.
                GeoNoteIDs.Add(geonote.NoteID?.Replace("'", "''"));
            }


            if (GeoNoteIDs.Count > 0)
            {
                // For IDs a and b''c the clause becomes NoteID in ('a','b''c').
                string noteIDs = string.Join(@"','", GeoNoteIDs);
                noteIDs = "('" + noteIDs + "')";
                var whereClauseString = "NoteID in " + noteIDs;

                // LoadAll returns full attribute sets, so the whole feature can be written back by
                // UpdateFeaturesAsync.
                FeatureQueryResult serverFeatures = await geoNotesFeatureTable.QueryFeaturesAsync(new QueryParameters { WhereClause = whereClauseString }, QueryFeatureFields.LoadAll);

                List<Feature> serverFeaturesList = serverFeatures.ToList();



                foreach (Feature ft in serverFeaturesList)
                {
                    ArcGISFeature ftArc = ft as ArcGISFeature;

                    //find the geonote with the matching ID
                    GeoNotesFeatureModel mattchingGeoNote = geoNotes.FirstOrDefault(x => x.NoteID == Convert.ToString(ft.Attributes["NoteID"]));
                    // Each server feature is paired with the first local note that has the same
                    // NoteID and is loaded before its fields are set.
                    await ftArc.LoadAsync();
                    // Local values replace the server's geometry and four attributes; other server
                    // attributes are left as they are.
                    ftArc.Geometry = mattchingGeoNote.GetGeometryAsGeometry();
                    ftArc.SetAttributeValue("Comment", mattchingGeoNote.Comment);
                    ftArc.SetAttributeValue("NoteType", mattchingGeoNote.NoteType);
                    ftArc.SetAttributeValue("Deleted", mattchingGeoNote.Deleted);
                    ftArc.SetAttributeValue("DateUTC", mattchingGeoNote.DateUTC);
                }

                // Updates are staged together and sent with the adds in the single ApplyEditsAsync
                // below.
                await geoNotesFeatureTable.UpdateFeaturesAsync(serverFeaturesList);

            }



            Metrics.LogEvent("SendGeoNotesToServer - Starting ApplyEditsAsync", "geometryType", geoNoteType);
            #region added ApplyEditsAsync log
            // One call commits both the adds and the updates for this geometry type.
            IReadOnlyList<EditResult> result = await geoNotesFeatureTable.ApplyEditsAsync();
            Metrics.LogEvent("SendGeoNotesToServer - Done ApplyEditsAsync", "geometryType", geoNoteType);

            // Any errored result fails the whole type; SyncBlock has not yet removed those notes,
            // so the pass is retried.
            foreach (EditResult r in result)
            {
                if (r.CompletedWithErrors)
                {
                    Metrics.LogEvent("SendGeoNotesToServer CompletedWithErrors", new Dictionary<string, string>() {
                        { "geometryType", geoNoteType},
                        { "r", r.ToString() }
                    });
                    throw new Exception(AppResources.ErrorInSendingGeoNotes);
                }
            }
            #endregion
            Metrics.LogEvent("SendGeoNotesToServer Returning", "geometryType", geoNoteType);

            return;
        }



        /// <summary>
        /// Finds which of sublayers 0, 1 and 2 under a geo notes service holds points, lines and
        /// polygons, and returns their full URLs in that order. A type that none of the three has
        /// comes back as an empty string.
        /// </summary>
        public async Task<(string, string, string)> GeoNotesTypeURLValidate(string geoNotesServiceURL)
        {
            string pointUrl = "";
            string lineUrl = "";
            string polygonUrl = "";

            // Exactly three sublayer indexes are probed, and each is loaded before its geometry
            // type is read.
            for (int j = 0; j < 3; j++)
            {
                Uri featureLayerUrlWithSubLayerID = new Uri(geoNotesServiceURL + "/" + j.ToString());
                ServiceFeatureTable geoNotesTable = new ServiceFeatureTable(featureLayerUrlWithSubLayerID);
                await geoNotesTable.LoadAsync();

                // If two sublayers share a geometry type, the later index wins.
                if (geoNotesTable.GeometryType == GeometryType.Point)
                {
                    pointUrl = geoNotesTable.Source.AbsoluteUri;
                }
                else if (geoNotesTable.GeometryType == GeometryType.Polyline)
                {
                    lineUrl = geoNotesTable.Source.AbsoluteUri;
                }
                else if (geoNotesTable.GeometryType == GeometryType.Polygon)
                {
                    polygonUrl = geoNotesTable.Source.AbsoluteUri;
                }

            }
            // The tuple order is point, line, polygon, matching the three GEONOTES_*_URL settings.
            return (pointUrl, lineUrl, polygonUrl);
        }



        /// <summary>
        /// Queries the block-boundary layer for every feature with the given Block_ID and wraps
        /// them in a FeatureLayerModel named with the boundary layer constant, together with the
        /// layer's renderer JSON and opacity.
        /// </summary>
        private async Task<FeatureLayerModel> GetBlockBoundaryFromServer(string blockID)
        {
            Metrics.LogEvent("GetBlockBoundaryFromServer Called", "blockID", blockID);

            // This ServiceFeatureTable takes SERVER_REST_URL as it is, without CheckForSecureURL.
            Uri featureLayerUrl = new Uri(_appModel.Settings.SERVER_REST_URL);

            ServiceFeatureTable featureTable = new ServiceFeatureTable(featureLayerUrl);
            await featureTable.LoadAsync();

            QueryParameters query = new QueryParameters();
            // Quotes are doubled so an ID like B'7 becomes Block_ID = 'B''7'; a null ID gives
            // Block_ID = ''.
            query.WhereClause = "Block_ID = '" + blockID?.Replace("'", "''") + "'";
            query.ReturnGeometry = true;
            List<Feature> blockBoundaryFeatures = (await featureTable.QueryFeaturesAsync(query)).ToList();

            FeatureLayerModel output = new FeatureLayerModel();
            // The object ID field name is kept so GetBlockFromServer can find the object ID among
            // the feature attributes.
            output.ObjectIdField = featureTable.ObjectIdField;
            output.LayerName = LayerConstants.BoundaryLayerName;

            foreach (Feature f in blockBoundaryFeatures)
            {

                FeatureModel featureModel = new FeatureModel(f);

                output.FeatureModels.Add(featureModel);
            }

            // The boundary renderer and transparency come from the same service's metadata.
            var (rendererJson, opacity) = await GetFeatureLayerRendererJsonFromServer("BlockBoundary", _appModel.Settings.SERVER_REST_URL);
            output.RendererJson = rendererJson;
            output.Opacity = opacity;


            Metrics.LogEvent("GetBlockBoundaryFromServer Success");
            return output;
        }

        /// <summary>
        /// Downloads one secondary layer: features within the buffered block envelope, wrapped with
        /// the boundary geometry, plus the renderer, opacity and label definitions. "SSL required"
        /// errors are rewritten into a message naming the layer.
        /// </summary>
        private async Task<FeatureLayerModel> GetFeatureLayerModelFromServer(string layerName, string serviceURL, Envelope blockEnvelope, Esri.ArcGISRuntime.Geometry.Geometry limitGeometry)
        {
            Metrics.LogEvent("GetFeatureLayerModelFromServer Called", new Dictionary<string, string>() {
                { "layerName", layerName },
                { "serviceURL", serviceURL }
            });

            FeatureLayerModel output = new FeatureLayerModel();

            try
            {
                Uri featureLayerUrl = new Uri(UrlUtility.CheckForSecureURL(serviceURL));

                ServiceFeatureTable featureTable = new ServiceFeatureTable(featureLayerUrl);
                await featureTable.LoadAsync();


                // The where clause "1 = 1" selects everything, so only the spatial filter limits
                // the features.
                QueryParameters query = new QueryParameters();
                query.WhereClause = "1 = 1";
                query.ReturnGeometry = true;
                // The envelope is the buffered block extent, so features just outside the boundary
                // are still fetched for offline context.
                query.Geometry = blockEnvelope;
                List<Feature> features = (await featureTable.QueryFeaturesAsync(query)).ToList();


                output.ObjectIdField = featureTable.ObjectIdField;
                output.LayerName = layerName;

                foreach (Feature f in features)
                {

                    // Each feature is wrapped with the unioned boundary geometry; FeatureModel
                    // decides how that geometry is used.
                    output.FeatureModels.Add(new FeatureModel(f, limitGeometry));
                }

                // Renderer JSON comes from the raw REST metadata and is requested separately from
                // the loaded table.
                var (rendererJson, opacity) = await GetFeatureLayerRendererJsonFromServer(layerName, serviceURL);
                output.RendererJson = rendererJson;
                output.Opacity = opacity;

                FeatureLayer fl = new FeatureLayer(featureTable);
                await fl.LoadAsync();
                // A FeatureLayer is loaded only to read its label definitions; their JSON strings
                // are joined with LabelDelineator into one field.
                output.LabelJson = string.Join(Constants.LayerConstants.LabelDelineator, fl.LabelDefinitions.Select(x => x.ToJson()));    //lists multiple labels, should support the data driven properties
            }
            catch (Exception e)
            {
                // The check looks for the text "ssl required" in any case; every other error is
                // rethrown as it is.
                if (e.Message.ToLower().Contains("ssl required"))
                {
                    throw new Exception(AppResources.FailedToConnectToLayer + " [" + layerName + "] " + AppResources.ServerRequireHTTPS);
                }
                else
                {
                    throw e;
                }
            }

            Metrics.LogEvent("GetFeatureLayerModelFromServer Success");
            return output;
        }

        /// <summary>
        /// Reads a layer's drawingInfo and returns the renderer JSON text plus an opacity derived
        /// from the transparency percentage; it throws when the renderer text is blank.
        /// </summary>
        private async Task<(string, double)> GetFeatureLayerRendererJsonFromServer(string layerName, string serviceURL)
        {
            string authToken = await AuthenticationService.Instance.GetAuthenticationToken();

            Uri url = new Uri(UrlUtility.CheckForSecureURL(serviceURL) + "/?f=json" + "&token=" + authToken);

            Metrics.LogEvent("GetFeatureLayerRendererJsonFromServer for layer renderer");
            using (Stream stream = await _httpClient.GetStreamAsync(url))
            {
                using (StreamReader streamReader = new StreamReader(stream))
                {
                    using (JsonTextReader jsonReader = new JsonTextReader(streamReader))
                    {
                        JsonSerializer serializer = new JsonSerializer();
                        JObject jsonResult = serializer.Deserialize<JObject>(jsonReader);

                        // The renderer object is kept as JSON text to be rebuilt later, not
                        // interpreted here.
                        string drawingInfoRendererJson = jsonResult["drawingInfo"]["renderer"].ToString();
                        // Transparency is a percentage: 25 gives an opacity of 1 - 0.25 = 0.75,
                        // and 0 gives fully opaque 1.0.
                        double opacity = 1 - (jsonResult["drawingInfo"]["transparency"].ToObject<double>() * 0.01);

                        // The blank check only runs after the renderer and transparency have been
                        // read.
                        if (string.IsNullOrWhiteSpace(drawingInfoRendererJson))
                        {
                            throw new Exception(AppResources.ErrorInParsingDrawingInfo + " [" + layerName + "]");
                        }

                        return (drawingInfoRendererJson, opacity);
                    }
                }
            }
        }

        #region other Get Block support functions


        /// <summary>
        /// Reports whether a database file for this Block ID exists in the private folder, using
        /// the file-name prefix shown.
        /// </summary>
        private bool CheckIfBlockExists(string BlockID)
        {
            // The Block ID is inserted into the file name as it is.
            return File.Exists(Path.Combine(LocalStorageConstants.PrivateFolderPath, "ellevik_op_tracker_data_" + BlockID + ".db"));           //check if a file exists at the path provided
        }
        #endregion

        #endregion

        #region Load block
        /// <summary>
        /// Returns whatever the database service loads; the result is not assigned to
        /// AppModel.BlockDetails here.
        /// </summary>
        public ObservableCollection<BlockDetailsModel> LoadAllBlockDetails()
        {
            return _appModel.DatabaseAccessService.LoadAllBlockDetails();
        }

        /// <summary>
        /// Deletes the block's stored data, removes the details from the in-memory list and
        /// renumbers the remaining blocks.
        /// </summary>
        public void DeleteBlock(BlockDetailsModel details)
        {
            // The database delete happens first, so the in-memory list is only changed after it
            // succeeded.
            _appModel.DatabaseAccessService.DeleteBlock(details);

            //update the blockdetailsmodel and listIndex's

            _appModel.BlockDetails = new ObservableCollection<BlockDetailsModel>(_appModel.BlockDetails.Where(x => x != details));
            // ListIndex is rewritten as 0..n-1 in list order; deleting index 1 of [0, 1, 2] leaves
            // indexes 0 and 1.
            for (int i = 0; i < _appModel.BlockDetails.Count; i++)
            {
                _appModel.BlockDetails[i].ListIndex = i;
            }


        }

        /// <summary>
        /// Builds a full block model for the given details: the database part is loaded first, then
        /// tile packs from disk are attached.
        /// </summary>
        public async Task<BlockModel> LoadBlockModel(BlockDetailsModel details, IProgress<string> progessReporter)
        {
            Metrics.LogEvent("LoadBlockModel Called", "details.BlockID", details.BlockID);

            #region Sqlite Stuff
            progessReporter?.Report(AppResources.LoadingLayer + ": " + AppResources.Tracks);

            // The synchronous database load is wrapped in a started task and awaited; Result is
            // read only after the await, so it does not block.
            Task<BlockModel> taskLoadBlock = new Task<BlockModel>(() =>
            {
                return _appModel.DatabaseAccessService.LoadBlock(details);
            });
            taskLoadBlock.Start();
            await taskLoadBlock;
            BlockModel block = taskLoadBlock.Result;
            #endregion


            #region FilePath Stuff
            progessReporter?.Report(AppResources.LoadingLayer + ": Tile sets");

            // Tile packs are not stored in the database; they are found again from disk on every
            // load.
            block.TilePacks = await LoadTilePacksFromDisk(details);
            #endregion

            return block;
        }

        /// <summary>
        /// Scans the public folder for .tpk and .vtpk files and groups their paths by imagery type
        /// taken from the file name. Each group becomes a TilePackModel, using display info from
        /// LayerConstants.ImageryTypes when the type is known. With no read permission or no
        /// folder, the result is empty.
        /// </summary>
        private async Task<List<TilePackModel>> LoadTilePacksFromDisk(BlockDetailsModel mapModel)
        {
            List<TilePackModel> output = new List<TilePackModel>();
            Dictionary<string, List<string>> layerDic = new Dictionary<string, List<string>>();

            // Storage read permission is needed to list the public folder.
            PermissionStatus status = await Permissions.CheckStatusAsync<Permissions.StorageRead>();
            if (status != PermissionStatus.Granted)
            {
                //Note: when the permission is asked for the first time, status returned by CheckStatusAsync set to Unknown
                //then RequestAsync provides the value Granted / Denied depending on user response

                status = await Permissions.RequestAsync<Permissions.StorageRead>();
                // The alert is shown whenever the first check was not Granted, whatever
                // RequestAsync returned.
                await Application.Current.MainPage.DisplayAlert(AppResources.Error, AppResources.UnauthorizedAccessStorageService, AppResources.OK);
            }


            // When the request was denied, scanning is skipped, the loop below runs on an empty
            // dictionary, and the result is an empty list.
            if (status == PermissionStatus.Granted)
            {
                // A missing folder returns early with the empty list.
                if (!Directory.Exists(LocalStorageConstants.PublicFolderPath))
                {
                    return output;
                }

                string[] tilePacks = Directory.GetFiles(LocalStorageConstants.PublicFolderPath);

                foreach (string s in tilePacks)
                {
                    // The extension test ignores case, so ".TPK" counts as well.
                    if (Path.GetExtension(s).ToLowerInvariant() == ".tpk" || Path.GetExtension(s).ToLowerInvariant() == ".vtpk")
                    {
                        // The lower-cased name without extension is split on "_"; for example,
                        // "Op_Tracker_a_B12_ortho.tpk" gives [op, tracker, a, b12, ortho].
                        string[] nameParts = Path.GetFileNameWithoutExtension(s).ToLowerInvariant().Split(new[] { "_" }, StringSplitOptions.None);

                        // Names with exactly five parts that start op_tracker are block-specific;
                        // those for other blocks are skipped and not treated as generic.
                        if (nameParts.Length == 5 && nameParts[0] == "op" && nameParts[1] == "tracker")
                        {
                            // The fourth part must equal the lower-cased Block ID; an ID that
                            // itself contains "_" gives more than five parts and falls to the
                            // generic branch below.
                            if (nameParts[3] == mapModel.BlockID.ToLowerInvariant())
                            {
                                string imageryTypeName = nameParts[4];
                                if (!layerDic.ContainsKey(imageryTypeName))
                                {
                                    layerDic[imageryTypeName] = new List<string>();
                                }
                                layerDic[imageryTypeName].Add(s);
                            }
                        }
                        else if (nameParts.Length >= 2)
                        {
                            // Generic packs use the last name part as the type: "region_sat.vtpk"
                            // goes under "sat".
                            string imageryTypeName = nameParts[nameParts.Length - 1];
                            if (!layerDic.ContainsKey(imageryTypeName))
                            {
                                layerDic[imageryTypeName] = new List<string>();
                            }
                            // Generic packs are inserted at the front of their list, so they come
                            // before the block-specific paths in Paths.
                            layerDic[imageryTypeName].Insert(0, s);
                        }
                    }
                }
            }

            // Each imagery type yields one TilePackModel holding all of its paths.
            foreach (string imageryTypeName in layerDic.Keys)
            {
                // Lookup is by exact lower-case name, since the keys were lower-cased when the
                // names were split.
                var imageryTypeInfo = LayerConstants.ImageryTypes.FirstOrDefault(x => (imageryTypeName == x.Name));       //get display information
                if (imageryTypeInfo != null)
                {
                    output.Add(new TilePackModel()
                    {
                        Name = imageryTypeInfo.Name,
                        FullName = imageryTypeInfo.FullName,
                        Paths = layerDic[imageryTypeName],
                        TopLegendText = imageryTypeInfo.TopLegendText,
                        BottomLegendText = imageryTypeInfo.BottomLegendText,
                        LegendImageFilename = imageryTypeInfo.LegendImageFilename
                    });
                }
                else               //imagery type was not found, make a generic one
                {
                    // An unknown type still gets a model, with its name used as both names and
                    // empty legend fields.
                    output.Add(new TilePackModel()
                    {
                        Name = imageryTypeName,
                        FullName = imageryTypeName,
                        Paths = layerDic[imageryTypeName],
                        TopLegendText = "",
                        BottomLegendText = "",
                        LegendImageFilename = ""
                    });
                }
            }

            // Types appear in the dictionary's enumeration order.
            return output;
        }


        /// <summary>
        /// Builds one sensor zip per TrackID from the block's unsynced points into the given
        /// dictionary, the same grouping SyncBlock does inline.
        /// </summary>
        private void LoadDataIntoProtobuf(BlockModel block, Dictionary<string, byte[]> zipDic)
        {
            foreach (var group in block.UnsyncedTracks.GroupBy(x => x.TrackID))
            {
                //This creates a sensor data protobuf file i.e. SensorDataFile.sensor
                SensorProtoBufDataModel newSensorProto = new SensorProtoBufDataModel();
                foreach (UnsyncedTrackFeatureModel t in group)
                {
                    newSensorProto.AddDataFromUnsyncedTrack(t);
                }
                // Dictionary.Add throws if the supplied dictionary already holds a TrackID key.
                zipDic.Add(group.Key, newSensorProto.ExportToZip(group.Key));
            }
        }
        #endregion
    }
}
