// Stand-in for the host's API (Autodesk.Revit.UI.Events): the idling event's arguments.
using System;

namespace Autodesk.Revit.UI.Events
{
    public class IdlingEventArgs : EventArgs
    {
    }
}
