namespace Analysis
{
    internal static partial class CommandDispatch
    {
        /// <summary>
        /// A tool result that carries an image for the model: Name holds the image as base64,
        /// Description its MIME type and Parameters the data sent as the tool's reply.
        /// </summary>
        internal sealed class NamedQuery
        {
            public string Name;
            public string Description;
            public object Parameters;
        }
    }
}
