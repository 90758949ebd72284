using System;
using System.Collections.Generic;
using System.Globalization;

namespace Analysis
{
    internal static partial class CommandDispatch
    {
        /// <summary>
        /// Gathers the reply of a calculator tool: the inputs still missing (Header), the assumed
        /// defaults, the method lines (Sections), the checks and the alerts, and builds the final
        /// reply from them.
        /// </summary>
        private sealed class MessageLog
        {
            public readonly List<string> Header = new List<string>();

            public readonly List<string> Sections = new List<string>();

            /// <summary>Hint written for a check that brings none of its own.</summary>
            public string ExcludedValue;

            private readonly List<object> assumptions = new List<object>();

            private readonly List<object> checks = new List<object>();

            private readonly List<object> alerts = new List<object>();

            /// <summary>A value the caller must still supply; any entry stops the calculation.</summary>
            public void A(string key, string message)
            {
                Header.Add(key + ": " + message);
            }

            /// <summary>A default taken in place of a value the caller left out, with its source.</summary>
            public void A(string key, object value, string source)
            {
                assumptions.Add(key + " = " + Convert.ToString(value, CultureInfo.InvariantCulture) + (string.IsNullOrEmpty(source) ? "" : " (" + source + ")"));
            }

            /// <summary>One check of a result against its limit.</summary>
            public void A(string name, bool passed, string message, string hint)
            {
                checks.Add(name + ": " + (passed ? "OK" : "NÃO ATENDE") + (string.IsNullOrEmpty(message) ? "" : " - " + message) + (passed || string.IsNullOrEmpty(hint) ? "" : " (" + hint + ")"));
            }

            /// <summary>An alert; label is the severity given by PluralSuffix.</summary>
            public void a(string label, string text)
            {
                if (!string.IsNullOrWhiteSpace(text))
                {
                    alerts.Add(AlertPrefix(label) + text);
                }
            }

            /// <summary>
            /// The reply of the tool. With inputs missing it carries the questions, the instruction
            /// to ask them and the partial figure, if any; otherwise the result with everything
            /// gathered. It is cut to size by TrimPayloadToLimit.
            /// </summary>
            public object A(string tool, string title, Dictionary<string, object> input, Dictionary<string, object> result, Dictionary<string, object> partial)
            {
                bool missing = Header.Count > 0;
                Dictionary<string, object> payload = new Dictionary<string, object>
                {
                    { "ferramenta", tool },
                    { "titulo", title },
                    { "status", missing ? "faltam_dados" : "calculado" },
                    { Resources.Strings.lT(), input }
                };
                if (missing)
                {
                    payload["faltam"] = Header.ToArray();
                }
                if (partial != null)
                {
                    payload["pre_calculo"] = partial;
                }
                payload[Resources.Strings.Cuv()] = assumptions;
                payload["metodo"] = Sections.ToArray();
                if (result != null)
                {
                    payload[Resources.Strings.CuX()] = result;
                }
                payload[Resources.Strings.CuW()] = checks;
                payload[Resources.Strings.CuZ()] = alerts;
                payload["instrucoes"] = missing ? MissingArgumentsMessage : PresentationInstructions;
                return TrimPayloadToLimit(payload);
            }

            internal static string AlertPrefix(string label)
            {
                return "[" + label + "] ";
            }
        }
    }
}
