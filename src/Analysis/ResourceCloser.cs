/*
 * Disposes an optional reader, then an optional resource, swallowing any exception so the second
 * still closes if the first fails.
 */
using System;
using System.IO;

namespace Analysis
{
    internal sealed class ResourceCloser : IDisposable
    {
        public int LineNumber;
        public TextReader Reader;
        public IDisposable Resource;

        public void Dispose()
        {
            try { Reader?.Dispose(); } catch { }
            try { Resource?.Dispose(); } catch { }
        }
    }
}
