namespace Charting
{
    /// <summary>
    /// One record of a project document as the dependency check sees it: the record's name and
    /// detail path and its flags, copied by ImportService.ResolveChain.
    /// </summary>
    internal sealed class ManifestItem
    {
        public string SheetName;
        public string FilePath;
        public bool IsActive;
        public bool IsLocked;
        public bool IsApproved;
        public bool IsReadOnly;
        public bool IsPlaceholder;
    }
}
