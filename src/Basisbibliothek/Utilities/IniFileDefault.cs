/*
 * Keeps settings in a text file of bracketed section headers and key lines, and runs a background
 * thread that writes pending changes every 30 seconds. Load checks the file and restores it from
 * backups through RestoreBackup when the check fails. It then creates an empty file if none exists
 * and parses the lines into sections and keys. Save serializes all sections and calls backUp
 * before overwriting, so the previous contents are copied first. Saves run under _syncObject, so
 * the timer thread and callers never write at the same time.
 */
#region

using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using EmbeddedResources;

#endregion

namespace de.torlelix.TorleLix_NG.Basisbibliothek.Utilities
{
    public class IniFileDefault : IniFile
    {
        /// <summary>
        /// Relative path, resolved against the current directory that the constructor sets to the
        /// entry executable's folder.
        /// </summary>
        private const string BACKUP_FOLDER = "backup";
        private readonly Thread _saveThread;
        private readonly CancellationTokenSource _saveThreadTokenSource;
        /// <summary>
        /// Lock taken by Save, shared between the save thread and callers.
        /// </summary>
        private readonly Object _syncObject = new Object();

        /// <summary>
        ///     Initializes a new instance of the IniFile class, and optionally automatically loads it
        /// </summary>
        /// <param name="load">Indicator to automatically load the file or not</param>
        public IniFileDefault(bool load = true)
        {
            // Moves the current directory to the entry executable's folder so that relative file
            // names and the backup folder resolve there; skipped when GetEntryAssembly returns
            // null.
            if (Assembly.GetEntryAssembly() != null)
                Directory.SetCurrentDirectory(
                    Path.GetDirectoryName(Uri.UnescapeDataString(new Uri(Assembly.GetEntryAssembly().EscapedCodeBase).AbsolutePath)));

            // The token source must exist before the thread starts, because SaveThreadMethod waits
            // on its handle at once.
            _saveThreadTokenSource = new CancellationTokenSource();
            _saveThread = new Thread(SaveThreadMethod);
            _saveThread.Start();

            if (load)
                Load(StringTable.GetString(27));
        }

        public override void Save(string fileName)
        {
            // Set before the lock, so later timer saves and Close write to this same file.
            FileName = fileName;

            lock (_syncObject)
            {
                var builder = new StringBuilder();

                foreach (var section in Sections)
                {
                    builder.AppendLine(string.Format("[{0}]", section.Name));

                    foreach (var key in section.Keys)
                    {
                        // Keys with an empty value are written with a separate format from the
                        // string table instead of as name=value.
                        if (key.Value != string.Empty)
                            builder.AppendLine(string.Format("{0}={1}", key.Name, key.Value));
                        else
                            builder.AppendLine(string.Format(StringTable.GetString(333), key.Name));
                    }
                }

                // Runs before the write, so backups hold the previous contents; a setting value of
                // exactly "1" limits it to the .temp copy.
                backUp(GetKeyValue(StringTable.GetString(42), StringTable.GetString(340)) == "1");

                File.WriteAllText(FileName, builder.ToString());
                // Cleared inside the lock after writing, so the timer thread does not save the
                // same data again.
                HasPendingChanges = false;
                InvokeOnSave();
            }
        }

        public override void Close()
        {
            // Signals the wait handle so the timer loop breaks instead of starting another save.
            _saveThreadTokenSource.Cancel();

            if (HasPendingChanges)
                Save(FileName);

            _saveThread.Abort();
        }

        protected bool Validate(string fileName)
        {
            if (!File.Exists(fileName))
                return false;

            // A file is valid only if it exists and contains no control characters other than
            // whitespace: tabs and line breaks pass, a NUL character fails.
            return !File.ReadAllText(fileName).Where(c => char.IsControl(c) && !char.IsWhiteSpace(c)).Any();
        }

        /// <summary>
        /// Makes up to five attempts. Each takes the newest file, by last write time, from a
        /// subfolder of the backup folder, or otherwise from the backup folder itself. It copies
        /// the first file that passes validationMethod over the target and returns true, and
        /// returns false if the folder is missing or no attempt succeeds.
        /// </summary>
        public override bool RestoreBackup(string targetFileName, Func<string, bool> validationMethod)
        {
            if (Directory.Exists(BACKUP_FOLDER))
            {
                for (var i = 0; i < 5; i++)
                {
                    var subfolder = Path.GetFullPath(Path.Combine(BACKUP_FOLDER, StringTable.GetString(377)));
                    var file = !Directory.Exists(subfolder) ? null :
                        Directory.EnumerateFiles(subfolder,
                            StringTable.GetString(382)).OrderByDescending(path => new FileInfo(path).LastWriteTimeUtc).FirstOrDefault();
                    // Falls back to files directly in the backup folder when the subfolder is
                    // missing or yields none.
                    if (file == null)
                        file =
                            Directory.EnumerateFiles(BACKUP_FOLDER, StringTable.GetString(401)).OrderByDescending(path => new FileInfo(path).LastWriteTimeUtc).FirstOrDefault();

                    if (!string.IsNullOrEmpty(file))
                    {
                        if (validationMethod(file))
                        {
                            File.Copy(file, targetFileName, true);
                            return true;
                        }
                        // Deleting the rejected file makes the next attempt pick the next-newest
                        // backup instead of the same one.
                        File.Delete(file);
                    }
                }
            }
            return false;
        }

        /// <summary>
        ///     Loads and parses a file, and adds it to the current data, with the option to not
        ///     clear the current data
        /// </summary>
        /// <param name="fileName">The file to load and parse</param>
        public override void Load(string fileName, bool merge)
        {
            // Restoring may still fail; a missing file is handled below by creating an empty one.
            if (!Validate(fileName))
                RestoreBackup(fileName, Validate);

            // With merge false, existing sections are discarded first; Reload relies on this.
            if (merge == false)
                RemoveAllSections();

            var loadDefault = false;

            if (!File.Exists(fileName))
            {
                try
                {
                    // Closed at once to release the handle before the StreamReader opens the file.
                    File.Create(fileName).Close();
                }
                catch (UnauthorizedAccessException)
                {
                    // When access is denied, the file moves to the application data folder, and
                    // fileName is reassigned so FileName points there.
                    fileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), StringTable.GetString(412), StringTable.GetString(27));

                    Directory.CreateDirectory(Path.GetDirectoryName(fileName));
                    // Opened, not created, so the file that earlier starts saved there is kept.
                    File.Open(fileName, FileMode.OpenOrCreate).Close();
                }
                // A newly created or fallback file is written back through Save after parsing,
                // which also runs backUp.
                loadDefault = true;
            }

            FileName = fileName;
            IniSection currentSection = null;

            var reader = new StreamReader(fileName);

            var comment = new Regex(StringTable.GetString(429), RegexOptions.IgnoreCase | RegexOptions.Singleline);
            var headers = new Regex(StringTable.GetString(452), RegexOptions.IgnoreCase | RegexOptions.Singleline);
            var content = new Regex(StringTable.GetString(543), RegexOptions.IgnoreCase | RegexOptions.Singleline);
            Match match = null;

            while (!reader.EndOfStream)
            {
                var line = reader.ReadLine();

                // Headers are tested first, so a header line always starts a new section; its name
                // is stored in upper case.
                if (headers.Match(line).Success)
                {
                    match = headers.Match(line);
                    currentSection = AddSection(match.Groups[1].Value.ToUpper());
                    continue;
                }

                if (line == string.Empty)
                    continue;

                if (comment.Match(line).Success)
                    continue;

                // Key lines before the first header are dropped.
                if (currentSection == null)
                    continue;

                if (content.Match(line).Success)
                {
                    match = content.Match(line);
                    const char SplitBy = '=';
                    // The key name is the text before the first '=' and is upper-cased; the value
                    // is all the text after it.
                    var parts = match.Groups[0].Value.Split(new[] { SplitBy }, 2);

                    currentSection.AddKey(parts[0].ToUpper()).Value = parts[1];
                }
                else
                {
                    // Lines matching neither pattern become keys without a value.
                    currentSection.AddKey(line.ToUpper());
                }
            }

            reader.Close();

            if (loadDefault)
                Save(fileName);
        }

        public override void Reload()
        {
            // Reparses the current file without merging, then raises the reload notification.
            Load(FileName, false);
            InvokeOnReload();
        }

        private void SaveThreadMethod()
        {
            try
            {
                while (Thread.CurrentThread.IsAlive)
                {
                    // WaitOne returns true only when Close cancels the token, which ends the loop;
                    // a 30000 ms timeout returns false and leads to the pending-change check.
                    if (_saveThreadTokenSource.Token.WaitHandle.WaitOne(30000)) // Once every 30 seconds
                        break;

                    if (HasPendingChanges)
                    {
                        // A failed save, such as on a locked file, leaves the changes pending for
                        // the next round or Close instead of ending the thread and the process.
                        try
                        {
                            Save(FileName);
                        }
                        catch (IOException)
                        {
                        }
                        catch (UnauthorizedAccessException)
                        {
                        }
                    }
                }
            }
            catch (ThreadInterruptedException)
            {
            }
        }

        /// <summary>
        /// Always copies the current file to FileName.temp when the file exists. Unless onlyTemp is
        /// set, it also makes a dated copy in the backup folder, switching to the application data
        /// folder if access is denied. The dated copy needs a positive limit setting and Empty to
        /// be false. Exceptions are swallowed, so a failed backup never stops Save.
        /// </summary>
        public override void backUp(bool onlyTemp)
        {
            string backupDir = BACKUP_FOLDER;

            try
            {
                if (!onlyTemp)
                {
                    //Generate Folder if it doesnt exsist
                    if (!Directory.Exists(backupDir))
                    {
                        Directory.CreateDirectory(backupDir);
                    }
                }
            }
            catch (UnauthorizedAccessException)
            {
                backupDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), StringTable.GetString(412), BACKUP_FOLDER);

                if (!onlyTemp)
                {
                    //Generate Folder if it doesnt exsist
                    if (!Directory.Exists(backupDir))
                    {
                        Directory.CreateDirectory(backupDir);
                    }
                }
            }


            try
            {
                if (File.Exists(FileName))
                {
                    File.Copy(FileName, FileName + ".temp", true);
                    int maxBackups;
                    // TryParse leaves maxBackups at 0 for a missing or non-numeric setting, which
                    // turns off dated copies.
                    Int32.TryParse(GetKeyValue(StringTable.GetString(42), StringTable.GetString(582)), out maxBackups);

                    if (!onlyTemp && maxBackups > 0 && !Empty)
                    {
                        var shortName = Path.GetFileName(FileName);
                        File.Copy(FileName, Path.Combine(backupDir, DateTime.Now.ToString(StringTable.GetString(615)) + shortName), true);

                        // Every dated copy ends with the file name, so the pattern finds them all;
                        // ordered oldest first by creation time, so with a limit of 3 and 5 copies
                        // the two oldest are deleted.
                        var backups = Directory.GetFiles(backupDir, "*" + shortName).OrderBy(path => new FileInfo(path).CreationTime).ToArray();
                        if (backups.Count() > maxBackups)
                            for (var i = 0; i < backups.Count() - maxBackups; i++)
                                File.Delete(backups[i]);
                    }
                }
            }
            catch (Exception)
            {
                //ignore
            }
        }
    }
}
