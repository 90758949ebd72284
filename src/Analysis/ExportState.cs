namespace Analysis
{
    /// <summary>
    /// Whether the image of the active view may be sent to the model. It is off until the user
    /// allows it in the assistant's settings; UnavailableReason, when set, says why the current
    /// model cannot take images.
    /// </summary>
    internal static class ExportState
    {
        public static string UnavailableReason;

        public static bool IsAvailable => ProviderSettings2.Load(null).Enabled;
    }
}
