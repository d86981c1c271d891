/*
 * Keeps the running minimum, maximum, mean and total change of course and velocity over a series
 * of location fixes. The constructor seeds every statistic from the first fix. Each later
 * AddLocationUpdate folds in one more fix, comparing it with the previous one kept in
 * _LastLocation.
 */
using Esri.ArcGISRuntime.Location;
using System;

namespace OpTracker2.Models
{
    class LocationStatsModel
    {
        public double MinHeading { get; private set; }
        public double MaxHeading { get; private set; }
        private double _SumHeading;
        /// <summary>
        /// _UpdateCount starts at 1 in the constructor, so the mean never divides by zero.
        /// </summary>
        public double MeanHeading { get { return _SumHeading / _UpdateCount; } }
        public double DeltaHeading { get; private set; }

        public double MinVelocity { get; private set; }
        public double MaxVelocity { get; private set; }
        private double _SumVelocity;
        public double MeanVelocity { get { return _SumVelocity / _UpdateCount; } }
        public double DeltaVelocity { get; private set; }

        private DateTime _LastDateTime;
        public int _UpdateCount;

        Location _LastLocation;

        public LocationStatsModel(Location location)
        {
            MinHeading = location.Course;
            MaxHeading = location.Course;
            _SumHeading = location.Course;
            DeltaHeading = 0;

            MinVelocity = location.Velocity;
            MaxVelocity = location.Velocity;
            _SumVelocity = location.Velocity;
            DeltaVelocity = 0;

            _LastDateTime = DateTime.Now;
            _UpdateCount = 1;
            _LastLocation = location;
        }

        public void AddLocationUpdate(Location location)
        {
            // Last-known fixes are ignored entirely, which leaves the count, the sums and the
            // previous fix unchanged.
            if (!location.IsLastKnown)
            {
                MinHeading = Math.Min(MinHeading, location.Course);
                MaxHeading = Math.Max(MaxHeading, location.Course);
                _SumHeading += location.Course;
                // Adds the raw absolute difference, so a course going from 350 to 10 adds 340, not
                // 20.
                DeltaHeading += Math.Abs(location.Course - _LastLocation.Course);

                MinVelocity = Math.Min(MinVelocity, location.Velocity);
                MaxVelocity = Math.Max(MaxVelocity, location.Velocity);
                _SumVelocity += location.Velocity;
                DeltaVelocity += Math.Abs(location.Velocity - _LastLocation.Velocity);

                _LastDateTime = DateTime.Now;
                _UpdateCount++;
                _LastLocation = location;
            }
        }
    }
}
