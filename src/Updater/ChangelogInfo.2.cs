using System.Collections.Generic;

namespace de.torlelix.TorleLix_NG.Updater
{
    public class ChangelogInfo
    {
        public string ServerVersion { get; set; }
        public string ClientVersion { get; set; }
        public string AdditionalMessage { get; set; }

        public ChangelogInfo(Dictionary<string,string> dictionary)
        {
            ServerVersion = dictionary["serverVersion"];
            ClientVersion = dictionary["clientVersion"];
            AdditionalMessage = dictionary.ContainsKey("addition_message") ? dictionary["addition_message"] : null;
        }
    }
}
