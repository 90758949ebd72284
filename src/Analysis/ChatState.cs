namespace Analysis
{
    /// <summary>
    /// State shared by the assistant window and its session: the model link to show when the
    /// local model lacks a capability (olq), the image attached to the chat (olr) and the
    /// "locked" flag (A).
    /// </summary>
    internal static class ChatState
    {
        public static string olq;
        public static ResponseSnapshot olr;
        public static bool A;
    }
}
