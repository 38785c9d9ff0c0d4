/*
 * Carries a command's exit code and output text, and derives the reboot, no-newer-applied and
 * success flags from that code each time they are read.
 */
using System.IO.Compression;
using System.Management;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Web.Script.Serialization;
using System.Windows;
using Windows = System.Windows;
using System.Windows.Controls;
using Media = System.Windows.Media;

namespace SyteTro
{
    public class CommandResult
    {
        public int ExitCode { get; set; }
        public string Output { get; set; }
        public bool NeedsReboot { get { return ExitCode == 3010; } }
        public bool NoNewerApplied { get { return ExitCode == 259; } }
        /// <summary>
        /// Exit code 3010 counts as success and as a reboot request, so both flags can be true at
        /// once, while 259 is not counted as success.
        /// </summary>
        public bool Success { get { return ExitCode == 0 || ExitCode == 3010; } }
    }
}
