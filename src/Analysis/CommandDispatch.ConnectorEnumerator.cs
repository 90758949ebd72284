using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Analysis
{
    internal static partial class CommandDispatch
    {
        private sealed partial class ConnectorEnumerator
        {
            /// <summary>
            /// The first call on the creating thread (state -2) walks this instance; any other call
            /// gets a fresh enumerator over the same element.
            /// </summary>
            IEnumerator<Connector> IEnumerable<Connector>.GetEnumerator()
            {
                ConnectorEnumerator enumerator;
                if (state == -2 && threadId == Environment.CurrentManagedThreadId)
                {
                    state = 0;
                    enumerator = this;
                }
                else
                {
                    enumerator = new ConnectorEnumerator(0);
                }
                enumerator.current2 = SourceElement;
                return enumerator;
            }

            IEnumerator IEnumerable.GetEnumerator() => ((IEnumerable<Connector>)this).GetEnumerator();
        }
    }
}
