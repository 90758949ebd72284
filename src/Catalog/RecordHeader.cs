using System.Collections.Generic;

namespace Catalog
{
    // One entry of the report's conflict list: the element, its names and where it was found.
    public class RecordHeader
    {
        public long Id;
        public string Code;
        public string Name;
        public string Kind;
        public string Owner;
        public string Location;
        public string Region;
        public string Remark;
        public string Status;
        public string Version;
        public List<long> LinkedIds = new List<long>();
    }
}
