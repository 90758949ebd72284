/*
 * Wraps a raw native window handle in the WinForms IWin32Window interface and returns it unchanged
 * from Handle.
 */
namespace Hydraulics
{
    internal sealed class Win32WindowWrapper : System.Windows.Forms.IWin32Window
    {
        private readonly nint handle;

        public Win32WindowWrapper(nint handle)
        {
            this.handle = handle;
        }

        public nint Handle => this.handle;
    }
}
