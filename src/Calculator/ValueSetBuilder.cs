using System.Collections.Generic;
using Strings = Resources.Strings;

namespace Calculator
{
    /// <summary>
    /// A titled list of report items (headings, text, tables, images) that ReportWriter renders
    /// by Kind.
    /// </summary>
    public class ValueSetBuilder
    {
        public string Delimiter;

        public List<ParameterValue2> Items = new List<ParameterValue2>();

        public void AddLabel(string text)
        {
            Items.Add(new ParameterValue2 { Kind = Strings.KindHeading(), Text = text });
        }

        public void AddText(string text)
        {
            Items.Add(new ParameterValue2 { Kind = Strings.KindNote(), Text = text });
        }

        /// <summary>
        /// A negative level (nothing found) is shown as passed, any other level as a warning.
        /// </summary>
        public void AddConditional(int level, string text)
        {
            Items.Add(new ParameterValue2 { Kind = level < 0 ? Strings.KindWarning() : Strings.KindBullet(), Text = text });
        }

        public void AddTable(int[] widths, string[] headers, List<string[]> rows)
        {
            Items.Add(new ParameterValue2 { Kind = Strings.KindTable(), Indices = widths, Values = headers, Rows = rows });
        }

        public void AddData(byte[] png, int width, int height)
        {
            Items.Add(new ParameterValue2 { Kind = Strings.KindImage(), Data = png, DataOffset = width, DataLength = height });
        }
    }
}
