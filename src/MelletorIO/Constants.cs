/*
 * Constants for ATF reading, plus a check of whether the current Windows user holds the built-in
 * Administrator role.
 */
using System.Security.Principal;

namespace Melletor.IO
{
    public class Constants
    {
        public const int NumberOfAtfFilesReadInSinglePass = 1;
        /// <summary>
        /// Largest gap allowed between matching sweep start times of different ATF files.
        /// </summary>
        public const double StartSweepTimeThreshold = 0.005;

        public static bool IsAdministrator()
        {
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                WindowsPrincipal principal = new WindowsPrincipal(identity);
                return principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
        }
    }
}
