namespace OpTracker2.Enums
{
    public enum DeviceOrientations
    {
        Portrait,
        Landscape,
        PortraitFlipped,
        LandscapeFlipped,
        Undefined
    }

    public enum MeasureType
    {
        None,
        Line,
        Area
    }

    public enum MeasureMode
    {
        None,
        FromMe,
        AddPoint
    }

    public enum GeoNotesMode
    {
        None,
        Main,
        Disabled,
        DrawPoint,
        DrawLine,
        DrawPolygon,
        DrawFinish,
        EditPoint,
        EditLine,
        EditPolygon,
        Delete,
        Cancel
    }

    /// <summary>
    /// The values are the ones the XAML triggers compare ("1", "2", "4").
    /// </summary>
    public enum AlarmStatus
    {
        Clear = 1,
        Warning = 2,
        Alert = 4
    }

    public enum BoundaryBuffer
    {
        Orange,
        Green
    }

    /// <summary>
    /// Whether an external GNSS receiver is selected for a receiver port.
    /// </summary>
    public enum TelenavSelection
    {
        NotSelected,
        Selected
    }

    public enum UserLicenseType
    {
        None,
        Licensed
    }
}
