/*
 * Two data types: ImportState gathers items, warnings, lines and two string maps, and ColumnItem
 * is one entry of its Items list.
 */
using System;
using System.Collections.Generic;

namespace Charting
{
    internal sealed class ImportState
    {
        public readonly List<ColumnItem> Items = new List<ColumnItem>();

        public readonly List<string> Warnings = new List<string>();

        public readonly List<string> Lines = new List<string>();

        /// <summary>
        /// HeaderMap and ColumnMap use ordinal case-insensitive keys, so "Abc" and "abc" are one
        /// entry, and Add with both throws.
        /// </summary>
        public readonly Dictionary<string, string> HeaderMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public readonly Dictionary<string, string> ColumnMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Only Items counts, so a state holding just warnings or lines still reports empty.
        /// </summary>
        public bool IsEmpty()
        {
            return Items.Count == 0;
        }
    }
    internal sealed class ColumnItem
    {
        public string Code = Resources.Strings.q();

        public string Name = Resources.Strings.q();

        public string Unit = Resources.Strings.q();

        public string Kind = Resources.Strings.q();

        public string Label = Resources.Strings.q();

        /// <summary>
        /// Lists and combo boxes showing a ColumnItem display its Label.
        /// </summary>
        public override string ToString()
        {
            return this.Label;
        }
    }
}
