/*
 * A data record of string parts, two flags and a ToString override that returns Body.
 */
using Charting;

namespace Charting
{
    internal sealed class ParsedLine
    {
        public string Header = Resources.Strings.q();

        public string Body = Resources.Strings.q();

        /// <summary>
        /// Footer starts from asr(), unlike the other string fields, which use q().
        /// </summary>
        public string Footer = Resources.Strings.asr();

        public string Suffix = Resources.Strings.q();

        public string Prefix = Resources.Strings.q();

        public string Marker = Resources.Strings.q();

        public string Extra = Resources.Strings.q();

        public string Tag = Resources.Strings.q();

        /// <summary>
        /// Enabled has three states (true, false, null) and defaults to null.
        /// </summary>
        public bool? Enabled;

        public bool IsHidden;

        public override string ToString()
        {
            return this.Body;
        }
    }
}
