// Stand-in for the host's API (Autodesk.Revit.DB.Events): the failure-processing event arguments.
using System;

namespace Autodesk.Revit.DB.Events
{
    public class FailuresProcessingEventArgs : EventArgs
    {
        private readonly FailuresAccessor accessor;

        public FailuresProcessingEventArgs(FailuresAccessor accessor) { this.accessor = accessor; }

        public FailuresAccessor GetFailuresAccessor() => accessor;
    }
}
