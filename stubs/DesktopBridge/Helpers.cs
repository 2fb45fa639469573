// Stand-in for the DesktopBridge.Helpers NuGet package, which the package registry
// here does not serve: only the member that Registry Scanner calls.
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace DesktopBridge
{
    /// <summary>
    /// Tells whether the app runs as a packaged (Desktop Bridge) app
    /// </summary>
    public class Helpers
    {
        private const int APPMODEL_ERROR_NO_PACKAGE = 15700;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int GetCurrentPackageFullName(ref int packageFullNameLength, StringBuilder packageFullName);

        /// <summary>
        /// True when Windows gives the process a package identity
        /// </summary>
        public bool IsRunningAsUwp()
        {
            try
            {
                int length = 0;
                return GetCurrentPackageFullName(ref length, null) != APPMODEL_ERROR_NO_PACKAGE;
            }
            catch (Exception e) when (e is EntryPointNotFoundException || e is DllNotFoundException)
            {
                // Windows 7 and older, or no kernel32 at all (Mono)
                return false;
            }
        }
    }
}
