namespace Charting
{
    /// <summary>
    /// What the user gives the assistant for one generation: an optional photo and the prompt.
    /// </summary>
    internal sealed class SessionState
    {
        public byte[] Buffer;
        public string Primary;
    }
}
