/*
 * Builds one changelog entry from a dictionary of strings. Version and the update channel are read
 * directly, and a third value is parsed as a JSON object of strings. Its optional entries fill the
 * four change-text properties; the server and client versions and an optional additional message
 * are read directly too. All properties are set only in the constructor.
 */
using System;
using System.Collections.Generic;
using EmbeddedResources;
using Newtonsoft.Json;

namespace de.torlelix.TorleLix_NG.Updater
{
    public partial class ChangelogInfo
    {
        private string _version;
        private UpdateChannel _visible;
        private string _newFeatures;
        private string _changes;
        private string _bugfixes;
        private string _removedFeatures;

        public ChangelogInfo(Dictionary<string, string> data)
        {
            // The indexer throws KeyNotFoundException when a required key is absent.
            Version = data[StringTable.GetString(659)];
            // Convert.ToInt32 throws FormatException on non-numeric text; the cast does not check
            // that the number is a defined UpdateChannel member.
            Visible = (UpdateChannel) Convert.ToInt32(data[StringTable.GetString(674)]);
            // JsonConvert returns null for the JSON text "null", so the ContainsKey calls below
            // need an actual object.
            Dictionary<string, string> changes = JsonConvert.DeserializeObject<Dictionary<string, string>>(data[StringTable.GetString(693)]);

            // Each text is optional; a missing entry leaves its property null.
            if (changes.ContainsKey(StringTable.GetString(712)))
                NewFeatures = changes[StringTable.GetString(712)];
            if (changes.ContainsKey(StringTable.GetString(733)))
                Changes = changes[StringTable.GetString(733)];
            if (changes.ContainsKey(StringTable.GetString(754)))
                Bugfixes = changes[StringTable.GetString(754)];
            if (changes.ContainsKey(StringTable.GetString(771)))
                RemovedFeatures = changes[StringTable.GetString(771)];

            ServerVersion = data["serverVersion"];
            ClientVersion = data["clientVersion"];
            AdditionalMessage = data.ContainsKey("addition_message") ? data["addition_message"] : null;
        }

        public string Version
        {
            get { return _version; }
            private set { _version = value; }
        }

        public UpdateChannel Visible
        {
            get { return _visible; }
            private set { _visible = value; }
        }

        public string NewFeatures
        {
            get { return _newFeatures; }
            private set { _newFeatures = value; }
        }

        public string Changes
        {
            get { return _changes; }
            private set { _changes = value; }
        }

        public string Bugfixes
        {
            get { return _bugfixes; }
            private set { _bugfixes = value; }
        }

        public string RemovedFeatures
        {
            get { return _removedFeatures; }
            private set { _removedFeatures = value; }
        }
    }
}
