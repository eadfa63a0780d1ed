/*
 * User-facing strings. The queue format holds the singular and plural messages split by '|', with
 * the test count as {0}.
 */
namespace CalroVex.ThermalResources.Properties
{
    public static class Resources
    {
        public const string LastCalSequenceSaved = "Calibration sequence saved.";
        public const string CalibrationStartTitle = "Calibration";
        public const string CalibrationStartedMessage = "Calibration started.";
        public const string CalibrationGeneratedTitle = "Calibration queued";
        public const string CalibrationSentToRunningQueueFormat = "{0} test queued. Go to Experiments?|{0} tests queued. Go to Experiments?";
    }
}
