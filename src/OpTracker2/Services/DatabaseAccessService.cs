using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.IO;
using SQLiteNetExtensions.Extensions;
using Serilog.Events;

using Microsoft.Data.Sqlite;

using OpTracker2.Constants;
using OpTracker2.Models;
using System;

using Beldalor.Utils;

namespace OpTracker2.Services
{
    public class DatabaseAccessService
    {
        // all calls to the database will lock this object and only one thread
        // can be active at a time.
        private static object _settingsDatbaseLocker = new object();
        /// <summary>
        /// Guards every per-block database file. One lock covers all blocks, so work on different
        /// blocks also runs one at a time.
        /// </summary>
        private static object _mapModelDatabaseLocker = new object();

        #region Database Opening and Maintance
        /// <summary>
        /// Gets the file system path for the block's db file
        /// </summary>
        /// <returns>file system path for the db file</returns>
        /// <param name="blockID">Block ID</param>
        private string GetBlockModelPath(string blockID)
        {
            // Each BlockID maps to its own file. The ID is put into the file name as given, so it
            // must be valid in a file name.
            return Path.Combine(LocalStorageConstants.PrivateFolderPath, $"ellevik_op_tracker_data_{blockID}.db");
        }

        /// <summary>
        /// Opens the settings db file and creates its tables if they don't exist
        /// </summary>
        /// <returns>opened database connection.</returns>
        private SQLite.SQLiteConnection OpenSettingsDB()
        {
            // The second argument is false, so DateTime values are stored as ticks rather than
            // text. The Microsoft.Data.Sqlite reader in LoadBlock reads the same columns with
            // GetDateTime.
            var db = new SQLite.SQLiteConnection(Path.Combine(LocalStorageConstants.PrivateFolderPath,
                                                              "ellevik_op_tracker_config.db"),
                                                              false);
            // we have to create the different tables here.
            db.CreateTable<SettingsModel>();
            db.CreateTable<BlockDetailsModel>();
            return db;
        }

        /// <summary>
        /// open this guy up and create the table if it doesn't exist
        /// if it does exist then the database connection will continue
        /// using it
        /// </summary>
        /// <returns>opened database connection.</returns>
        /// <param name="blockID">Block ID.</param>
        private SQLite.SQLiteConnection OpenBlockModelDB(string blockID)
        {
            // Opening creates the file if it is absent. Any method that opens a block database for
            // a BlockID with no file therefore leaves an empty database behind.
            var db = new SQLite.SQLiteConnection(GetBlockModelPath(blockID), false);
            // we have to create the different tables here.
            db.CreateTable<FeatureLayerModel>();
            db.CreateTable<FeatureModel>();
            db.CreateTable<UnsyncedTrackFeatureModel>();
            db.CreateTable<SyncedTrackFeatureModel>();
            db.CreateTable<BufferAreaModel>();
            db.CreateTable<GeoNotesFeatureModel>();
            return db;
        }
        #endregion

        #region Load and Save Api Calls
        /// <summary>
        /// Saves the settings to the database
        /// </summary>
        /// <param name="settings">Settings.</param>
        public void SaveSettings(SettingsModel settings)
        {
            lock (_settingsDatbaseLocker)
            {
                var db = OpenSettingsDB();
                // InsertOrReplace keys on the model's primary key. If SettingsModel always uses
                // the same key, only one settings row is ever kept, which LoadSettings relies on.
                db.InsertOrReplace(settings);
                db.Close();
            }
        }

        /// <summary>
        /// Loads the settings from the database
        /// </summary>
        /// <returns>The settings.</returns>
        public SettingsModel LoadSettings()
        {
            lock (_settingsDatbaseLocker)
            {
                var db = OpenSettingsDB();
                // Returns null when no settings have been saved yet. The table has no ORDER BY, so
                // with several rows it is not defined which one comes back.
                var retn = db.Table<SettingsModel>().FirstOrDefault();
                db.Close();
                return retn;
            }
        }

        public ObservableCollection<BlockDetailsModel> LoadAllBlockDetails()
        {
            lock (_settingsDatbaseLocker)
            {
                var db = OpenSettingsDB();

                // Sorting by BlockID gives the list a stable order, which ListIndex depends on.
                var retn = new ObservableCollection<BlockDetailsModel>(db.Query<BlockDetailsModel>("SELECT * FROM BlockDetailsModel ORDER BY BlockID", ""));
                db.Close();


                for (var i = 0; i < retn.Count; i++)
                {
                    // ListIndex is the row's position in the BlockID-sorted result, so it starts
                    // at 0 and has no gaps. It is only valid for this collection.
                    retn[i].ListIndex = i;
                    // This runs while the settings lock is still held and takes the map model lock
                    // inside it. Every other method takes the settings lock before, or separately
                    // from, the map lock. Keep that order so the two locks cannot deadlock.
                    retn[i].UnsyncedTrackCount = LoadUnsyncedTrackAndGeoNotesBlockCount(retn[i]);
                }

                return retn;

            }
        }

        /// <summary>
        /// Saves a block.
        /// </summary>
        /// <param name="block">Block.</param>
        public void SaveBlock(BlockModel block)
        {
            Metrics.LogEvent("SaveBlock Called", "block.Details.BlockID", block.Details.BlockID);

            // make sure the block details are saved 
            SaveBlockDetails(block.Details);

            // now put the map model into its own database file.
            // theoretically the map model could be really big and we
            // don't want to have to load all of that data when loading the app.

            lock (_mapModelDatabaseLocker)
            {
                var blockDatabase = OpenBlockModelDB(block.Details.BlockID);
                // All deletes and inserts share one transaction, so a failure part way rolls back
                // every change and the stored block stays as it was.
                blockDatabase.RunInTransaction(() =>
                {
                    // this code is running in the transaction

                    // first delete the map model rows.
                    // SaveBlock rewrites the whole per-block database rather than merging into it.
                    // Any row not in the given BlockModel is gone afterwards, including buffer
                    // areas, which this method never writes back. Callers must pass a fully loaded
                    // block.
                    blockDatabase.DeleteAll<FeatureLayerModel>();
                    blockDatabase.DeleteAll<FeatureModel>();
                    blockDatabase.DeleteAll<UnsyncedTrackFeatureModel>();
                    blockDatabase.DeleteAll<SyncedTrackFeatureModel>();
                    blockDatabase.DeleteAll<BufferAreaModel>();
                    blockDatabase.DeleteAll<GeoNotesFeatureModel>();

                    // save the individual map model features
                    blockDatabase.InsertWithChildren(block.Boundary, true);

                    // The true argument makes these calls use INSERT OR REPLACE, so rows sharing a
                    // primary key overwrite each other instead of throwing.
                    blockDatabase.InsertAll(block.UnsyncedTracks, true);
                    blockDatabase.InsertAll(block.SyncedTracks, true);

                    blockDatabase.InsertAllWithChildren(block.SecondaryLayers, true);
                    blockDatabase.InsertAll(block.GeoNotes, true);
                });
                blockDatabase.Close();
            }
        }


        /// <summary>
        /// Saves the block details.
        /// </summary>
        public void SaveBlockDetails(BlockDetailsModel blockDetails)
        {
            Metrics.LogEvent("SaveBlockDetails Called", "block.Details.BlockID", blockDetails.BlockID);

            lock (_settingsDatbaseLocker)
            {
                var db = OpenSettingsDB();
                db.InsertOrReplace(blockDetails);
                db.Close();
            }
        }

        public void SaveBufferAreaModel(BlockDetailsModel blockDetails, BufferAreaModel model)
        {
            lock (_mapModelDatabaseLocker)
            {
                // open the db. the opening function won't create the table if it exists
                var db = OpenBlockModelDB(blockDetails.BlockID);

                // The delete uses model.Name as the primary key value, so saving a buffer area
                // with the same Name replaces the earlier one. Any other key leaves the old row in
                // place.
                db.Delete<BufferAreaModel>(model.Name);
                db.Insert(model);

                db.Close();
            }
        }

        /// <summary>
        /// Saves the unsynced tracks to the database.
        /// </summary>
        public void SaveUnsyncedTracks(BlockDetailsModel blockDetails, UnsyncedTrackFeatureModel newUnsyncedTrack)
        {
            Metrics.LogEvent("SaveUnsyncedTracks Called", new Dictionary<string, string>() { { "block.Details.BlockID", blockDetails.BlockID }, { "newUnsyncedTrack.TrackID", newUnsyncedTrack.TrackID }, { "newUnsyncedTrack.PointIndex", newUnsyncedTrack.PointIndex.ToString() } }, level: LogEventLevel.Information);

            lock (_mapModelDatabaseLocker)
            {
                // open the db. the opening function won't create the table if it exists
                var db = OpenBlockModelDB(blockDetails.BlockID);

                db.Insert(newUnsyncedTrack);

                db.Close();
            }
        }

        public void SaveOrUpdateGeoNotes(BlockDetailsModel blockDetails, GeoNotesFeatureModel newGeoNotes)
        {
            Metrics.LogEvent("SaveOrUpdateGeoNotes Called", "block.Details.BlockID", blockDetails.BlockID);

            lock (_mapModelDatabaseLocker)
            {
                // open the db. the opening function won't create the table if it exists
                var db = OpenBlockModelDB(blockDetails.BlockID);

                string query = "SELECT * FROM GeoNotesFeatureModel WHERE NoteID = ?";
                var existingNote = db.FindWithQuery<GeoNotesFeatureModel>(query, newGeoNotes.NoteID);

                if (existingNote != null)
                {
                    // Copying the existing SQLiteID makes InsertOrReplace overwrite the stored
                    // note with the same NoteID instead of adding a second row. When no match is
                    // found, the note is inserted with its own SQLiteID.
                    newGeoNotes.SQLiteID = existingNote.SQLiteID;
                }

                db.InsertOrReplace(newGeoNotes);

                db.Close();
            }


        }


        #endregion



        #region Delete Api calls

        public void DeleteAllUnsyncedTracks(BlockModel block)
        {
            Metrics.LogEvent("DeleteAllUnsyncedTracks Called", "block.Details.BlockID", block.Details.BlockID);

            lock (_mapModelDatabaseLocker)
            {
                // open the db. the opening function won't create the table if it exists
                var db = OpenBlockModelDB(block.Details.BlockID);

                // This empties only the unsynced track table. Synced tracks, layers and notes
                // stay.
                db.DeleteAll<UnsyncedTrackFeatureModel>();

                db.Close();
            }
        }

        public void DeleteUnsyncedTracks(BlockModel block, List<UnsyncedTrackFeatureModel> unsyncedTracksToDelete)
        {
            Metrics.LogEvent("DeleteUnsyncedTracks Called", "block.Details.BlockID", block.Details.BlockID);

            lock (_mapModelDatabaseLocker)
            {
                // open the db. the opening function won't create the table if it exists
                var db = OpenBlockModelDB(block.Details.BlockID);

                // Rows are matched by primary key, so the list only needs items with their
                // SQLiteID set. Keys not in the table are ignored.
                db.DeleteAll(unsyncedTracksToDelete, false);

                db.Close();
            }
        }

        public void DeleteLocalGeoNotes(BlockModel block, List<GeoNotesFeatureModel> geoNotesList)
        {
            Metrics.LogEvent("DeleteUnsyncedTracks Called", "block.Details.BlockID", block.Details.BlockID);

            lock (_mapModelDatabaseLocker)
            {
                // open the db. the opening function won't create the table if it exists
                var db = OpenBlockModelDB(block.Details.BlockID);

                // As with the track delete, notes are matched by SQLiteID only.
                db.DeleteAll(geoNotesList, false);
                db.Close();
            }
        }

        public void DeleteBlock(BlockDetailsModel blockDetails)
        {
            Metrics.LogEvent("DeleteBlock Called", "blockDetails.BlockID", blockDetails.BlockID);

            lock (_settingsDatbaseLocker)
            {
                var db = OpenSettingsDB();
                // The settings row goes first, under its own lock, and then the file is removed
                // under the map lock. If the file delete fails, the block has already vanished
                // from the block list.
                db.Delete<BlockDetailsModel>(blockDetails.BlockID);
                db.Close();
            }

            lock (_mapModelDatabaseLocker)
            {
                var blockDatabaseFile = GetBlockModelPath(blockDetails.BlockID);
                // Opening the block database again would recreate an empty file at this path, so
                // later loads of the same BlockID start empty.
                if (File.Exists(blockDatabaseFile))
                {
                    File.Delete(blockDatabaseFile);
                }
            }

        }

        #endregion


        #region Helper Methods

        private int LoadUnsyncedTrackAndGeoNotesBlockCount(BlockDetailsModel blockDetails)
        {
            Metrics.LogEvent("LoadUnsyncedBlockCount Called", "blockDetails.BlockID", blockDetails.BlockID);

            lock (_mapModelDatabaseLocker)
            {
                var db = OpenBlockModelDB(blockDetails.BlockID);
                var unsyncedTrackCount = db.Table<UnsyncedTrackFeatureModel>().Count();
                // Only geo-notes whose IsSyned is not 2 count as pending. All unsynced track rows
                // count, so a block with 5 track points and 2 such notes shows 7.
                var unsyncedGeoNotesCount = db.Table<GeoNotesFeatureModel>().Where(x => x.IsSyned != 2).Count();
                db.Close();
                return unsyncedTrackCount + unsyncedGeoNotesCount;
            }
        }

        public BlockModel LoadBlock(BlockDetailsModel blockDetails)
        {
            Metrics.LogEvent("LoadBlock Called", "blockDetails.BlockID", blockDetails.BlockID);

            long timeToLoadFeatureLayerModel = 0L;
            long timeToLoadSyncedTracks = 0L;
            long timeToLoadUnsyncedTracks = 0L;

            var timer = new System.Diagnostics.Stopwatch();

            lock (_mapModelDatabaseLocker)
            {

                var db = OpenBlockModelDB(blockDetails.BlockID);

                timer.Start();
                // recursive false loads only the direct children of each layer, not their
                // children.
                var featureLayers = db.GetAllWithChildren<FeatureLayerModel>(recursive: false);
                timer.Stop();

                timeToLoadFeatureLayerModel = timer.ElapsedMilliseconds;

                // now that we have the feature layer, break it out into the block model
                var block = new BlockModel();

                block.Details = blockDetails;

                // add each layer to a list
                foreach (var layer in featureLayers)
                {
                    // Only the layer named with the boundary constant becomes Boundary. If several
                    // layers have that name, the last one read wins. If none do, Boundary stays at
                    // whatever BlockModel sets by default.
                    if (layer.LayerName == LayerConstants.BoundaryLayerName)
                    {
                        block.Boundary = layer;
                    }
                    else
                    {
                        block.SecondaryLayers.Add(layer);
                    }
                }

                foreach (var geoNote in db.GetAllWithChildren<GeoNotesFeatureModel>(recursive: false))
                {
                    block.GeoNotes.Add(geoNote);
                }

                block.BufferedAreaCache = db.GetAllWithChildren<BufferAreaModel>(recursive: false);

                // close the database.
                db.Close();

                // now load all the tracks 
            

                // we need to use the microsoft extensions of sql lite instead of the xam one
                // because it supports streams. this is important because it will reduce
                // memory ussage when loading a block with a large number of points.

                // no need to pass a password as there is no password setup!
                var dbp = GetBlockModelPath(blockDetails.BlockID);
                // This second connection opens the same file after the sqlite-net connection has
                // been closed. It still runs inside the map model lock, so no save can rewrite the
                // file while rows are streamed. It is not pooled: a pooled connection would keep
                // reading a file that DeleteBlock has since deleted and SaveBlock written anew.
                using (var connection = new SqliteConnection($"Data Source={dbp};Pooling=False"))
                {
                    connection.Open();

                    using (var command = connection.CreateCommand())
                    {
                        // One Stopwatch is reused: Restart clears the previous phase, so each
                        // elapsed value covers only its own query and row building.
                        timer.Restart();
                        // get all synced tracks
                        command.CommandText = $"SELECT SQLiteID,X,Y,OBJECTID,TrackID,PointIndex,UserID,DateUTC FROM {nameof(SyncedTrackFeatureModel)}";
                        command.CommandType = System.Data.CommandType.Text;
                        // Rows are read one at a time from the reader rather than being loaded
                        // into a list first. Only the model objects built here stay in memory.
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // create a new synced track model
                                block.SyncedTracks.Add(new SyncedTrackFeatureModel()
                                {
                                    // read in the columns
                                    SQLiteID = reader.GetInt32(0),
                                    X = reader.GetDouble(1),
                                    Y = reader.GetDouble(2),
                                    OBJECTID = reader.GetInt64(3),
                                    TrackID = reader.GetString(4),
                                    PointIndex = reader.GetInt32(5),
                                    UserID = reader.GetString(6),
                                    DateUTC = reader.GetDateTime(7)
                                });
                            }
                        }
                        timer.Stop();
                        timeToLoadSyncedTracks = timer.ElapsedMilliseconds;
                    }


                    using (var command = connection.CreateCommand())
                    {
                        timer.Restart();
                        // get all unsynced tracks
                        command.CommandText = $"SELECT SQLiteID,X,Y,Z,UserID,TrackID,PointIndex,DateUTC,TimeUTC,Course,Velocity,MinHeading,MaxHeading,MeanHeading,DeltaHeading,MinVelocity,MaxVelocity,MeanVelocity,DeltaVelocity,AccelerometerXCount,AccelerometerXMin,AccelerometerXMax,AccelerometerXAverage,AccelerometerXSD,AccelerometerXDelta,AccelerometerYCount,AccelerometerYMin,AccelerometerYMax,AccelerometerYAverage,AccelerometerYSD,AccelerometerYDelta,AccelerometerZCount,AccelerometerZMin,AccelerometerZMax,AccelerometerZAverage,AccelerometerZSD,AccelerometerZDelta,GyroscopeXCount,GyroscopeXMin,GyroscopeXMax,GyroscopeXAverage,GyroscopeXSD,GyroscopeXDelta,GyroscopeYCount,GyroscopeYMin,GyroscopeYMax,GyroscopeYAverage,GyroscopeYSD,GyroscopeYDelta,GyroscopeZCount,GyroscopeZMin,GyroscopeZMax,GyroscopeZAverage,GyroscopeZSD,GyroscopeZDelta,MagnetometerXCount,MagnetometerXMin,MagnetometerXMax,MagnetometerXAverage,MagnetometerXSD,MagnetometerXDelta,MagnetometerYCount,MagnetometerYMin,MagnetometerYMax,MagnetometerYAverage,MagnetometerYSD,MagnetometerYDelta,MagnetometerZCount,MagnetometerZMin,MagnetometerZMax,MagnetometerZAverage,MagnetometerZSD,MagnetometerZDelta,CompassMegHCount,CompassMegHMin,CompassMegHMax,CompassMegHAverage,CompassMegHSD,CompassMegHDelta, MachineSwath,HeadingCount,VelocityCount FROM {nameof(UnsyncedTrackFeatureModel)}";
                        command.CommandType = System.Data.CommandType.Text;
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Columns 0 to 18 are read without null checks and will throw on a
                                // NULL. Nullable sensor statistics read as 0. AccelerometerXCount
                                // and MachineSwath read as -1 instead, so code that uses these
                                // values must treat -1 as "no value".
                                block.UnsyncedTracks.Add(new UnsyncedTrackFeatureModel()
                                {
                                    // read in the columns
                                    SQLiteID = reader.GetInt32(0),
                                    X = reader.GetDouble(1),
                                    Y = reader.GetDouble(2),
                                    Z = reader.GetDouble(3),
                                    UserID = reader.GetString(4),
                                    TrackID = reader.GetString(5),
                                    PointIndex = reader.GetInt32(6),
                                    DateUTC = reader.GetDateTime(7),
                                    TimeUTC = reader.GetString(8),
                                    Course = reader.GetFloat(9),
                                    Velocity = reader.GetFloat(10),
                                    MinHeading = reader.GetFloat(11),
                                    MaxHeading = reader.GetFloat(12),
                                    MeanHeading = reader.GetFloat(13),
                                    DeltaHeading = reader.GetFloat(14),
                                    MinVelocity = reader.GetFloat(15),
                                    MaxVelocity = reader.GetFloat(16),
                                    MeanVelocity = reader.GetFloat(17),
                                    DeltaVelocity = reader.GetFloat(18),
                                    AccelerometerXCount = reader.IsDBNull(19) ? -1 : reader.GetInt32(19),
                                    AccelerometerXMin = reader.IsDBNull(20) ? 0.0f : reader.GetFloat(20),
                                    AccelerometerXMax = reader.IsDBNull(21) ? 0.0f : reader.GetFloat(21),
                                    AccelerometerXAverage = reader.IsDBNull(22) ? 0.0f : reader.GetFloat(22),
                                    AccelerometerXSD = reader.IsDBNull(23) ? 0.0f : reader.GetFloat(23),
                                    AccelerometerXDelta = reader.IsDBNull(24) ? 0.0f : reader.GetFloat(24),
                                    AccelerometerYCount = reader.IsDBNull(25) ? 0 : reader.GetInt32(25),
                                    AccelerometerYMin = reader.IsDBNull(26) ? 0.0f : reader.GetFloat(26),
                                    AccelerometerYMax = reader.IsDBNull(27) ? 0.0f : reader.GetFloat(27),
                                    AccelerometerYAverage = reader.IsDBNull(28) ? 0.0f : reader.GetFloat(28),
                                    AccelerometerYSD = reader.IsDBNull(29) ? 0.0f : reader.GetFloat(29),
                                    AccelerometerYDelta = reader.IsDBNull(30) ? 0.0f : reader.GetFloat(30),
                                    AccelerometerZCount = reader.IsDBNull(31) ? 0 : reader.GetInt32(31),
                                    AccelerometerZMin = reader.IsDBNull(32) ? 0.0f : reader.GetFloat(32),
                                    AccelerometerZMax = reader.IsDBNull(33) ? 0.0f : reader.GetFloat(33),
                                    AccelerometerZAverage = reader.IsDBNull(34) ? 0.0f : reader.GetFloat(34),
                                    AccelerometerZSD = reader.IsDBNull(35) ? 0.0f : reader.GetFloat(35),
                                    AccelerometerZDelta = reader.IsDBNull(36) ? 0.0f : reader.GetFloat(36),
                                    GyroscopeXCount = reader.IsDBNull(37) ? 0 : reader.GetInt32(37),
                                    GyroscopeXMin = reader.IsDBNull(38) ? 0.0f : reader.GetFloat(38),
                                    GyroscopeXMax = reader.IsDBNull(39) ? 0.0f : reader.GetFloat(39),
                                    GyroscopeXAverage = reader.IsDBNull(40) ? 0.0f : reader.GetFloat(40),
                                    GyroscopeXSD = reader.IsDBNull(41) ? 0.0f : reader.GetFloat(41),
                                    GyroscopeXDelta = reader.IsDBNull(42) ? 0.0f : reader.GetFloat(42),
                                    GyroscopeYCount = reader.IsDBNull(43) ? 0 : reader.GetInt32(43),
                                    GyroscopeYMin = reader.IsDBNull(44) ? 0.0f : reader.GetFloat(44),
                                    GyroscopeYMax = reader.IsDBNull(45) ? 0.0f : reader.GetFloat(45),
                                    GyroscopeYAverage = reader.IsDBNull(46) ? 0.0f : reader.GetFloat(46),
                                    GyroscopeYSD = reader.IsDBNull(47) ? 0.0f : reader.GetFloat(47),
                                    GyroscopeYDelta = reader.IsDBNull(48) ? 0.0f : reader.GetFloat(48),
                                    GyroscopeZCount = reader.IsDBNull(49) ? 0 : reader.GetInt32(49),
                                    GyroscopeZMin = reader.IsDBNull(50) ? 0.0f : reader.GetFloat(50),
                                    GyroscopeZMax = reader.IsDBNull(51) ? 0.0f : reader.GetFloat(51),
                                    GyroscopeZAverage = reader.IsDBNull(52) ? 0.0f : reader.GetFloat(52),
                                    GyroscopeZSD = reader.IsDBNull(53) ? 0.0f : reader.GetFloat(53),
                                    GyroscopeZDelta = reader.IsDBNull(54) ? 0.0f : reader.GetFloat(54),
                                    MagnetometerXCount = reader.IsDBNull(55) ? 0 : reader.GetInt32(55),
                                    MagnetometerXMin = reader.IsDBNull(56) ? 0.0f : reader.GetFloat(56),
                                    MagnetometerXMax = reader.IsDBNull(57) ? 0.0f : reader.GetFloat(57),
                                    MagnetometerXAverage = reader.IsDBNull(58) ? 0.0f : reader.GetFloat(58),
                                    MagnetometerXSD = reader.IsDBNull(59) ? 0.0f : reader.GetFloat(59),
                                    MagnetometerXDelta = reader.IsDBNull(60) ? 0.0f : reader.GetFloat(60),
                                    MagnetometerYCount = reader.IsDBNull(61) ? 0 : reader.GetInt32(61),
                                    MagnetometerYMin = reader.IsDBNull(62) ? 0.0f : reader.GetFloat(62),
                                    MagnetometerYMax = reader.IsDBNull(63) ? 0.0f : reader.GetFloat(63),
                                    MagnetometerYAverage = reader.IsDBNull(64) ? 0.0f : reader.GetFloat(64),
                                    MagnetometerYSD = reader.IsDBNull(65) ? 0.0f : reader.GetFloat(65),
                                    MagnetometerYDelta = reader.IsDBNull(66) ? 0.0f : reader.GetFloat(66),
                                    MagnetometerZCount = reader.IsDBNull(67) ? 0 : reader.GetInt32(67),
                                    MagnetometerZMin = reader.IsDBNull(68) ? 0.0f : reader.GetFloat(68),
                                    MagnetometerZMax = reader.IsDBNull(69) ? 0.0f : reader.GetFloat(69),
                                    MagnetometerZAverage = reader.IsDBNull(70) ? 0.0f : reader.GetFloat(70),
                                    MagnetometerZSD = reader.IsDBNull(71) ? 0.0f : reader.GetFloat(71),
                                    MagnetometerZDelta = reader.IsDBNull(72) ? 0.0f : reader.GetFloat(72),
                                    CompassMegHCount = reader.IsDBNull(73) ? 0 : reader.GetInt32(73),
                                    CompassMegHMin = reader.IsDBNull(74) ? 0.0f : reader.GetFloat(74),
                                    CompassMegHMax = reader.IsDBNull(75) ? 0.0f : reader.GetFloat(75),
                                    CompassMegHAverage = reader.IsDBNull(76) ? 0.0f : reader.GetFloat(76),
                                    CompassMegHSD = reader.IsDBNull(77) ? 0.0f : reader.GetFloat(77),
                                    CompassMegHDelta = reader.IsDBNull(78) ? 0.0f : reader.GetFloat(78),
                                    MachineSwath = reader.IsDBNull(79) ? -1.0f : reader.GetFloat(79),
                                    HeadingCount = reader.GetInt32(80),
                                    VelocityCount = reader.GetInt32(81)
                                });
                            }
                        }
                        timer.Stop();
                        timeToLoadUnsyncedTracks = timer.ElapsedMilliseconds;
                    }

                    connection.Close();

                }

                // All three timings are in milliseconds, although the labels format them
                // differently.
                Metrics.LogEvent("LoadBlock Success", new Dictionary<string, string>() { { "timeToLoadFeatureLayerModel", timeToLoadFeatureLayerModel.ToString() }, { "ms timeToLoadSyncedTracks", timeToLoadSyncedTracks.ToString() }, { "ms timeToLoadUnsyncedTracks", timeToLoadUnsyncedTracks.ToString() + "ms" } }, level: LogEventLevel.Information);

                return block;
            }
        }
        #endregion
    }
}
