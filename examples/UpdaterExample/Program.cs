/*
 * Example host program: opens the settings, asks the update API whether a newer build exists on a
 * channel, prints its link and the changelogs, downloads it when one was found, and records the
 * check in the settings.
 * Usage: mono UpdaterExample.exe <API base address> <file to download into> [channel name]
 */
using System;
using System.IO;
using de.torlelix.TorleLix_NG.Basisbibliothek.Utilities;
using de.torlelix.TorleLix_NG.Updater;

namespace UpdaterExample
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: UpdaterExample.exe <API base address> <file to download into> [channel name]");
                return 1;
            }

            var baseURI = args[0];
            // Resolved first, because the settings move the current directory to this program's folder.
            var file = Path.GetFullPath(args[1]);
            var channel = args.Length > 2 ? (UpdateChannel) Enum.Parse(typeof(UpdateChannel), args[2], true) : UpdateChannel.Release;
            var hwid = Environment.MachineName;

            var settings = new IniFileDefault();
            var updater = new TorleLixUpdater(null, null, null);
            updater.OnNewVersion += (sender, e) => Console.WriteLine("OnNewVersion raised");

            var found = updater.findNewVersion(baseURI, TorleLixUpdater.BotCodeName, channel, hwid);
            Console.WriteLine("New version found: " + found);
            Console.WriteLine("Link: " + updater.getNewVersionLink(baseURI, TorleLixUpdater.BotCodeName, channel, hwid));

            foreach (var entry in updater.getChangelogs(baseURI, hwid))
            {
                var info = entry.Value;
                Console.WriteLine("Changelog {0}: version {1}, channel {2}, server {3}, client {4}", entry.Key, info.Version, info.Visible, info.ServerVersion, info.ClientVersion);
                Console.WriteLine("  New features: {0}; changes: {1}; bugfixes: {2}; removed: {3}; message: {4}",
                    info.NewFeatures, info.Changes, info.Bugfixes, info.RemovedFeatures, info.AdditionalMessage);
            }

            if (found)
            {
                var downloaded = updater.downloadNewVersion(baseURI, file, TorleLixUpdater.BotCodeName, channel, hwid);
                Console.WriteLine();
                if (downloaded)
                    Console.WriteLine("Downloaded {0} bytes into {1}", new FileInfo(file).Length, file);
                else
                    Console.WriteLine("Download failed");
            }

            settings.AddSection("UPDATER").AddKey("LASTCHECK").Value = DateTime.Now.ToString("s");
            settings.HasPendingChanges = true;
            settings.Close();
            return 0;
        }
    }
}
