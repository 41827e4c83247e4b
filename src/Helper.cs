using System.Collections.Generic;
using System.ComponentModel;

namespace LanraNex
{
    /// <summary>
    /// Values shared by the search pane for the whole session
    /// </summary>
    public static class Helper
    {
        /// <summary>
        /// The session XML that SYSPRO answers to "GetSysproInfo"
        /// </summary>
        public static string SysproConnectionInfo { get; set; }

        /// <summary>
        /// True when the code runs for real rather than inside a designer
        /// </summary>
        public static bool IsRuntimeEnvironment
        {
            // Inside a designer UsageMode is Designtime. Connection code throws only at runtime
            // and falls back to defaults otherwise.
            get { return LicenseManager.UsageMode == LicenseUsageMode.Runtime; }
        }

        /// <summary>
        /// The IMPLNK keywords, keyed by the keyword without spaces in lower case
        /// </summary>
        public static Dictionary<string, string> ImpLnkKeywords { get; } = new Dictionary<string, string>();
    }
}
