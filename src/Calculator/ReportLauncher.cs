using System.Diagnostics;

namespace Calculator
{
    internal static class ReportLauncher
    {
        /// <summary>
        /// Writes the tank design report to path, then opens it with the program the system
        /// associates with the file. A failure to open leaves the written file in place.
        /// </summary>
        internal static void Launch(string path, TankSizing.Design2 design, TankSizing.DesignInput input, string project, string author, string reference)
        {
            ReportWriter.BuildReport(path, design, input, project, author, reference);
            try
            {
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch
            {
            }
        }
    }
}
