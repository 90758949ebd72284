namespace Analysis
{
    /// <summary>
    /// State shared by the assistant window, its session and the tools: why the current model
    /// cannot take the image of the active view, with the model link to show (olq), the image
    /// attached to the chat (olr) and the switch of the settings panel (A), which the image of
    /// the active view needs.
    /// </summary>
    internal static class ChatState
    {
        public static string olq;
        public static ResponseSnapshot olr;
        public static bool A;
    }
}
