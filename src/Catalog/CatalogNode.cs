/*
 * Groups the ShapeBuilder2.Items whose Unit equals Key and describes the group, showing Suffix
 * when nothing matches and the match count otherwise.
 */
using Charting;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Catalog
{
    internal sealed class CatalogNode
    {
        public string Key = Resources.Strings.q();
        public string Prefix = Resources.Strings.q();
        public string Suffix = Resources.Strings.q();
        public string Tooltip = Resources.Strings.q();

        /// <summary>
        /// Matching uses ==, so it is case-sensitive, unlike ProviderCatalog.FindByKey. The list is
        /// rebuilt on every call, and Describe calls it twice.
        /// </summary>
        public List<ComponentType> GetMatchingChildren() { return (from type in ShapeBuilder2.Items where type.Unit == Key select type).ToList(); }

        public string Describe()
        {
            if (GetMatchingChildren().Count <= 0) return Prefix + Resources.Strings.BOO() + Suffix + Resources.Strings.dt();
            return Prefix + Resources.Strings.eF() + GetMatchingChildren().Count.ToString() + (Resources.Strings.dt());
        }

        public override string ToString() { return Describe(); }
    }
}
