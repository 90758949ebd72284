/*
 * Wraps a raw window handle so WinForms APIs taking an IWin32Window accept it.
 */
using System.Windows.Forms;

namespace Analysis
{
    sealed class WindowWrapper : IWin32Window
    {
        readonly nint handle;
        public WindowWrapper(nint h) => handle = h;
        public nint Handle => handle;
    }
}
