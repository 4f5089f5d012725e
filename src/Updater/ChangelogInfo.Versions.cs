/*
 * Adds settable server version, client version and additional message strings to ChangelogInfo.
 */
using System.Collections.Generic;

namespace de.torlelix.TorleLix_NG.Updater
{
    public partial class ChangelogInfo
    {
        public string ServerVersion { get; set; }
        public string ClientVersion { get; set; }
        public string AdditionalMessage { get; set; }
    }
}
