/*
 * Plain data for a layer with no behaviour. The nullable MinValue, MaxValue and Density tell an
 * unset value from zero; Flags and Owners stay null until assigned, while Tags and Aliases start
 * empty.
 */
using System;
using System.Collections.Generic;
using Catalog;

namespace Geometry
{
    internal sealed class Layer
    {
        public string Name;

        public string Type;

        public string Grade;

        public string Standard;

        public double? MinValue;

        public double? MaxValue;

        public bool IsActive;

        public double? Density;

        public Dictionary<string, bool> Flags;

        public List<ValueRecord> Owners;

        public string Notes;

        public List<string> Tags = new List<string>();

        public List<string> Aliases = new List<string>();
    }
}
