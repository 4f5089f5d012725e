using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;

namespace de.torlelix.TorleLix_NG.Updater
{
    public enum UpdateChannel
    {
        Release = 1,
        Beta = 2,
        Alpha = 3,
        Nightly = 4
    }
    public class TorleLixUpdater
    {
        public const string BaseAPIURL = "https://s2.torlelix.de";
        public const string BotCodeName = "Valantia";

        protected WebClient _web;

        public event EventHandler OnNewVersion;

        public string VersionIdentifier { get; set; }

        public bool getAPIServerConnected
        {
            get
            {
                // Inplace check for OS
                if (!connectsDisabled)
                {
                    if (!HttpsSupport)
                    {
                        System.Console.WriteLine("Https is not supported for your OS. Disableling updater.");
                        disableConnects();
                    }
                }
                return !connectsDisabled;
            }
        }
        private bool connectsDisabled;

        private volatile bool isDownloadComplete = false;
        private Exception downloadError;

        public bool FoundNewVersion { get; protected set; } = false;

        private readonly object weblock = new object(); // Multiple classes use the same web object but only one thread can use it at the same time.

        /// <summary>
        /// Initialices the web object with the given proxy.
        /// </summary>
        /// <param name="proxy">Proxy format infos can be found here: https://msdn.microsoft.com/en-us/library/system.net.webrequest.proxy(v=vs.110).aspx </param>
        /// <param name="proxyUser">The User to authenticate on the proxy if needed</param>
        /// <param name="proxyPassword">The Password to authenticate on the proxy if needed</param>
        public TorleLixUpdater(string proxy, string proxyUser, string proxyPassword)
        {
            // Initialize the webclient for later usage
            _web = new WebClient();
            _web.DownloadProgressChanged += (sender, e) => Console.Write(e.ProgressPercentage); // Updates download progress in bottom right corner of old updater
            _web.DownloadFileCompleted += _web_DownloadFileCompleted;

            if (!string.IsNullOrEmpty(proxy)) // If proxy set
            {
                // eg: 127.0.0.1:8080

                // If proxy needs authentication
                ICredentials cred = new NetworkCredential(proxyUser, proxyPassword);
                _web.Proxy = new WebProxy(proxy);
                _web.Proxy.Credentials = (proxyUser == "" ? null : cred);
            }
            else
            {
                // Force no proxy
                _web.Proxy = null;
            }

            System.Net.ServicePointManager.Expect100Continue = false;
        }

        /// <summary>
        /// Returns if the Windows works XP with Service Pack 3.
        /// C.f. https://omaha.googlesource.com/omaha/+/ce8419b64f9e40edfc8e1dcb0af19e07633b1164/base/system_info.cc#118
        /// </summary>
        public static bool isWinXPSP3
        {
            get
            {
                var osInfo = Environment.OSVersion;
                var version = osInfo.Version;
                if (osInfo.Platform == PlatformID.Win32NT)
                {
                    if (version.Major == 5 && version.Minor == 1 // Major should be Windows XP
                        && version.Build == 2600)
                    {
                        return osInfo.ServicePack == "Service Pack 3";
                    }
                }
                return false;
            }
        }
        /// <summary>
        /// Returns if the Operation System is supporting .Net's https-Support
        /// </summary>
        public static bool HttpsSupport
        {
            get
            {
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    return Environment.OSVersion.Version.Major >= 6 || isWinXPSP3;
                }
                else
                {
                    // Not a windows OS, so we have no supported versions (e.g. Win95 is 4.0)
                    // Assuming mono supports https now.
                    return true;
                }
            }
        }

        /// <summary>
        /// Returns the Assembly's version of the caller.
        /// </summary>
        /// <returns></returns>
        public static string GetFileVersion()
        {
            /* 
             * To make it work as [assembly: Attribute/Attribute()] does not overwrites the information of AssemblyInfo.cs: 
             * https://codereview.stackexchange.com/a/19685/38987
             */
            return ((AssemblyFileVersionAttribute)(Assembly.GetEntryAssembly().GetCustomAttributes(typeof(AssemblyFileVersionAttribute), false)[0])).Version;
        }
        /// <summary>
        /// Used for asynchron EventHandlers
        /// </summary>
        /// <param name="handler"></param>
        /// <param name="sender"></param>
        /// <param name="value"></param>
        public static void InvokeEvent<T>(EventHandler<T> handler, object sender, T value)
        {
            if (handler != null)
            {
                foreach (Delegate d in handler.GetInvocationList())
                {
                    EventHandler<T> eventHandler = d as EventHandler<T>;
                    if (eventHandler != null)
                    {
                        eventHandler.BeginInvoke(sender, value, AsyncCompleteHandler<T>, eventHandler);
                    }
                }
            }
        }
        /// <summary>
        /// Used for asynchron EventHandlers
        /// </summary>
        /// <param name="handler"></param>
        /// <param name="sender"></param>
        /// <param name="value"></param>
        public static void InvokeEvent(EventHandler handler, object sender, EventArgs value)
        {
            if (handler != null)
            {
                foreach (Delegate d in handler.GetInvocationList())
                {
                    EventHandler eventHandler = d as EventHandler;
                    if (eventHandler != null)
                    {
                        eventHandler.BeginInvoke(sender, value, AsyncCompleteHandler, eventHandler);
                    }
                }
            }
        }
        public static void AsyncCompleteHandler(IAsyncResult result)
        {
            ((EventHandler)result.AsyncState).EndInvoke(result);
        }
        public static void AsyncCompleteHandler<T>(IAsyncResult result)
        {
            ((EventHandler<T>)result.AsyncState).EndInvoke(result);
        }
        /// <summary>
        /// Invokes OnNewVersion-EventHandler asynchronously
        /// </summary>
        /// <param name="args"></param>
        protected void InvokeOnNewVersion(EventArgs args)
        {
            InvokeEvent(OnNewVersion, this, args);
        }

        /// <summary>
        /// Gets the new Version's Link for downloading.
        /// </summary>
        /// <param name="baseURI">BaseURL for the api calls. (e.g. https://s2.torlelix.de)</param>
        /// <param name="WhatToUpdate">Codename of the program to update, e.g. Eos for BasisBot, Valantia for FarmBot</param>
        /// <param name="channel">Channel to get a valid download link, e.g. Channel of a beta version is Beta.</param>
        /// <returns></returns>
        public bool findNewVersion(string baseURI, string WhatToUpdate, UpdateChannel channel, string hwid)
        {
            if (getAPIServerConnected)
            {
                var scriptName = "/webinterface/api/update";

                NameValueCollection param = new NameValueCollection
                {
                    // E.g.: User sends the request (Me in this case) from so & so Branch
                    { "hwid", hwid },
                    { "version", GetFileVersion() },
                    { "updatecode", WhatToUpdate },
                    { "os", "Basis_Updater" },
                    { "channel", ((int) channel).ToString() }
                };

                lock (weblock)
                {
                    try
                    {
                        var response = _web.UploadValues(baseURI + scriptName, "POST", param);
                        bool result;
                        // If byte[] is cast'able to bool and no new version false, otherwise what ever was found again
                        if (bool.TryParse(Encoding.UTF8.GetString(response), out result) && FoundNewVersion == false && result == true)
                        {
                            FoundNewVersion = result;
                            InvokeOnNewVersion(EventArgs.Empty);
                        }
                        return FoundNewVersion;
                    }
                    catch (Exception)
                    {
                        disableConnects();
                        return false;
                    }
                }

            }
            return false;
        }
        /// <summary>
        /// Downloads the new Version and saves it into the given file.
        /// </summary>
        /// <param name="baseURI">BaseURL for the api calls. (e.g. https://s2.torlelix.de)</param>
        /// <param name="file">Filename to save the new File in. Make sure writing permissions are there.</param>
        /// <param name="WhatToUpdate">Codename of the program to update, e.g. Eos for BasisBot, Valantia for FarmBot</param>
        /// <param name="channel">Channel to get a valid download link, e.g. Channel of a beta version is Beta.</param>
        /// <returns>True if the new version was saved into the file, otherwise false</returns>
        public bool downloadNewVersion(string baseURI, string file, string WhatToUpdate, UpdateChannel channel, string hwid)
        {
            if (getAPIServerConnected)
            {
                var scriptName = "/webinterface/api/update";

                NameValueCollection param = new NameValueCollection
                {
                    // E.g.: User sends the request (Me in this case) from so & so Branch
                    { "hwid", hwid },
                    { "version", GetFileVersion().Replace("_NG_Version_String_", "") },
                    { "updatecode", WhatToUpdate },
                    { "os", "Basis_Updater" },
                    { "channel", ((int) channel).ToString() }
                };

                lock (weblock)
                {
                    try
                    {
                        var response = _web.UploadValues(baseURI + scriptName, "POST", param);

                        // try replacing file
                        try
                        {
                            fileCheck(file, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite).Close();
                            string newUrl = Encoding.UTF8.GetString(response);
                            isDownloadComplete = false;
                            _web.DownloadFileAsync(new Uri(newUrl), file, 1);
                            while (!isDownloadComplete)
                            {
                                // File not fully downloaded yet...
                                // Waiting 1s and ask again check again
                                System.Threading.Thread.Sleep(1000);
                            }
                            // The completion handler runs on another thread, so its error is thrown here.
                            if (downloadError != null)
                                throw downloadError;
                            return true;
                        }
                        catch (Exception ex) 
                        {
                            Console.WriteLine("Something went wrong: " + ex.Message + "\n" + ex.StackTrace);
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Something went wrong: " + ex.Message + "\n" + ex.StackTrace);
                        disableConnects();
                    }
                }

            }
            return false;
        }

        /// <summary>
        /// Opens a file if permissions are there
        /// </summary>
        /// <param name="filename">Filename to open</param>
        /// <param name="mode">Mode to use: e.g. Open, metadata, create. Warning: Not all modes allowed</param>
        /// <param name="access">combination of Read & Write</param>
        /// <param name="share">restrictions for other locks</param>
        /// <returns>FileStream if data can be received, otherwise null</returns>
        private FileStream fileCheck(string filename, FileMode mode, FileAccess access, FileShare share)
        {
            // tryout 10 times
            for (int i = 0; i < 10; i++)
            {
                try
                {
                    return new FileStream(filename, mode, access, share);
                }
                catch (IOException)
                {
                    //the file is unavailable because it is:
                    //still being written to
                    //or being processed by another thread
                    //or does not exist (has already been processed)
                    System.Threading.Thread.Sleep(500);
                    System.Console.WriteLine("Updater_Main: File::Download exception ");
                    continue;
                }
            }
            // Permissions still not there
            return null;
        }

        /// <summary>
        /// Get new DownLink
        /// </summary>
        /// <param name="baseURI">BaseURL for the api calls. (e.g. https://s2.torlelix.de)</param>
        /// <param name="WhatToUpdate">Codename of the program to update, e.g. Eos for BasisBot, Valantia for FarmBot</param>
        /// <param name="channel">Channel to get a valid download link, e.g. Channel of a beta version is Beta.</param>
        /// <returns>DownloadLink of null if not found</returns>
        public string getNewVersionLink(string baseURI, string WhatToUpdate, UpdateChannel channel, string hwid)
        {
            if (getAPIServerConnected)
            {
                var scriptName = "/webinterface/api/update";

                NameValueCollection param = new NameValueCollection
                {
                    // E.g.: User sends the request (Me in this case) from so & so Branch
                    { "hwid", hwid },
                    { "version", GetFileVersion().Replace("_NG_Version_String_", "") },
                    { "updatecode", WhatToUpdate },
                    { "os", "Basis_Updater" },
                    { "channel", ((int) channel).ToString() }
                };

                lock (weblock)
                {
                    try
                    {
                        var response = _web.UploadValues(baseURI + scriptName, "POST", param);
                        return Encoding.UTF8.GetString(response);
                    }
                    catch (Exception)
                    {
                        disableConnects();
                        return "Update server offline. Please try again later";
                    }
                }
            }
            return "Update server offline. Please try again later";
        }

        /// <summary>
        /// Gets all the changelogs of the player's channel
        /// </summary>
        /// <param name="baseURI">BaseURL for the api calls. (e.g. https://s2.torlelix.de)</param>
        /// <returns>A dictionary containing the mapping of all changelogs. <branchname, additional info></returns>
        public Dictionary<string, ChangelogInfo> getChangelogs(string baseURI, string hwid)
        {
            if (getAPIServerConnected)
            {
                try
                {
                    var scriptName = "/webinterface/api/changelogs";

                    NameValueCollection param = new NameValueCollection
                    {
                        // E.g.: User sends the request (Me in this case) from so & so Branch
                        { "hwid", hwid }
                    };

                    lock (weblock)
                    {
                        var response = _web.UploadValues(baseURI + scriptName, "POST", param);
                        List<Dictionary<string, string>> entries = JsonConvert.DeserializeObject<List<Dictionary<string, string>>>(Encoding.UTF8.GetString(response));

                        var changelogs = new Dictionary<string, ChangelogInfo>();

                        foreach (var it in entries)
                        {
                            changelogs.Add(it["branch"], new ChangelogInfo(it));
                        }

                        return changelogs;
                    }
                }
                catch (Exception)
                {
                    disableConnects();
                    return new Dictionary<string, ChangelogInfo>(); // No welcome to database. Closing.
                }
            }
            return new Dictionary<string, ChangelogInfo>(); // Reached watchdog. API not available or whatever. Do not update. Continue as normal.
        }

        /// <summary>
        /// Disables the connections to the Webserver
        /// </summary>
        /// <param name="errorMessage">Unused error message</param>
        protected virtual void disableConnects(string errorMessage = "")
        {
            connectsDisabled = true;
        }

        private void _web_DownloadFileCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            downloadError = e.Error;
            isDownloadComplete = true;
        }
    }
}
