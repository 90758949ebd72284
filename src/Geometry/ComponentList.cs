using System;
using System.Collections.Generic;
using System.Linq;
using Charting;

namespace Geometry
{
    /// <summary>
    /// The label plan LabelPlanner.PlanLabels returns: overall bounds (primary/secondary), the
    /// bounds of the connected cluster (tertiary/fallback), the main part's name and the records
    /// it flags.
    /// </summary>
    internal class ComponentList
    {
        public bool isDirty;
        public bool isLoaded;
        public Vector3 primary;
        public Vector3 secondary;
        public Vector3 tertiary;
        public Vector3 fallback;
        public string caption;
        public List<ComponentRecord> items = new List<ComponentRecord>();

        /// <summary>Names of the flagged parts, compared without case.</summary>
        public HashSet<string> ItemNames()
        {
            return new HashSet<string>(items.Where(r => !string.IsNullOrEmpty(r.name)).Select(r => r.name), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>The texts of the records that name the part, one a line.</summary>
        public string FindNamesMatching(string name)
        {
            return string.Join(Resources.Strings.Lz(), items.Where(r => string.Equals(r.name, name, StringComparison.OrdinalIgnoreCase)).Select(r => r.identifier));
        }

        /// <summary>The texts of all records in one line; empty when nothing is flagged.</summary>
        public string Summarize()
        {
            return string.Join(Resources.Strings.dr(), items.Select(r => r.identifier));
        }

        /// <summary>Series titles of the flagged labels, compared without case.</summary>
        public HashSet<string> CategoryNames()
        {
            return new HashSet<string>(items.Where(r => !string.IsNullOrEmpty(r.category)).Select(r => r.category), StringComparer.OrdinalIgnoreCase);
        }
    }
}
