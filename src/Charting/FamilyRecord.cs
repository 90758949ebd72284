/*
 * A data record whose HasValidCode check ties LookupKey to a lookup through ShapeBuilder2; all
 * other fields are public and set directly.
 */
using System.Collections.Generic;

namespace Charting
{
    internal sealed class FamilyRecord
    {
        public string LookupKey;

        public string Description;

        public string Unit;

        public string Category;

        public string Notes;

        public double? MinDiameter;

        public double? MaxDiameter;

        public double Weight;

        /// <summary>
        /// The null-or-empty test short-circuits, so FindItemByName is never called with a null or
        /// empty key; a non-empty key with no match also yields false.
        /// </summary>
        public bool HasValidCode()
        {
            return !string.IsNullOrEmpty(LookupKey) && ShapeBuilder2.FindItemByName(LookupKey) != null;
        }

        public string DisplayCode = Resources.Strings.q();

        public string SearchCode = Resources.Strings.q();

        public string Revision = Resources.Strings.q();

        public List<UnitCatalog> Components = new List<UnitCatalog>();

        public FamilyRecord()
        {
        }
    }
}
