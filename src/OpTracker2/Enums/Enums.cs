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
}
