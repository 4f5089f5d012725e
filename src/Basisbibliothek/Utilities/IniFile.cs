/*
 * Base of the settings files: holds the sections with their keys, the file name, the flag for
 * unsaved changes and the save and reload notifications. Reading, writing and backups are left to
 * the derived class. Section and key names compare without regard to case.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;

#endregion

namespace de.torlelix.TorleLix_NG.Basisbibliothek.Utilities
{
    public abstract class IniFile
    {
        private readonly List<IniSection> _sections = new List<IniSection>();

        public event EventHandler OnSave;
        public event EventHandler OnReload;

        public string FileName { get; protected set; }

        /// <summary>
        /// Set by the program after it changes values; cleared by Save.
        /// </summary>
        public bool HasPendingChanges { get; set; }

        public bool Empty
        {
            get { return _sections.Count == 0; }
        }

        public IEnumerable<IniSection> Sections
        {
            get { return _sections; }
        }

        /// <summary>
        /// Returns the section of that name, adding it when absent.
        /// </summary>
        public IniSection AddSection(string name)
        {
            return FindOrAdd(_sections, name, s => s.Name, n => new IniSection(n));
        }

        public void RemoveAllSections()
        {
            _sections.Clear();
        }

        /// <summary>
        /// Returns the key's value, or an empty string when the section or the key is absent.
        /// </summary>
        public string GetKeyValue(string sectionName, string keyName)
        {
            var section = FindByName(_sections, sectionName, s => s.Name);
            var key = section == null ? null : FindByName(section.Keys, keyName, k => k.Name);
            return key == null ? string.Empty : key.Value;
        }

        public void Load(string fileName)
        {
            Load(fileName, false);
        }

        public abstract void Load(string fileName, bool merge);
        public abstract void Save(string fileName);
        public abstract void Reload();
        public abstract void Close();
        public abstract bool RestoreBackup(string targetFileName, Func<string, bool> validationMethod);
        public abstract void backUp(bool onlyTemp);

        protected void InvokeOnSave()
        {
            if (OnSave != null)
                OnSave(this, EventArgs.Empty);
        }

        protected void InvokeOnReload()
        {
            if (OnReload != null)
                OnReload(this, EventArgs.Empty);
        }

        private static T FindByName<T>(IEnumerable<T> items, string name, Func<T, string> nameOf)
        {
            return items.FirstOrDefault(item => string.Equals(nameOf(item), name, StringComparison.OrdinalIgnoreCase));
        }

        private static T FindOrAdd<T>(List<T> items, string name, Func<T, string> nameOf, Func<string, T> create)
        {
            var item = FindByName(items, name, nameOf);
            if (item == null)
            {
                item = create(name);
                items.Add(item);
            }
            return item;
        }

        public class IniSection
        {
            private readonly List<IniKey> _keys = new List<IniKey>();

            public IniSection(string name)
            {
                Name = name;
            }

            public string Name { get; private set; }

            public IEnumerable<IniKey> Keys
            {
                get { return _keys; }
            }

            /// <summary>
            /// Returns the key of that name, adding it when absent.
            /// </summary>
            public IniKey AddKey(string name)
            {
                return FindOrAdd(_keys, name, k => k.Name, n => new IniKey(n));
            }
        }

        public class IniKey
        {
            public IniKey(string name)
            {
                Name = name;
                Value = string.Empty;
            }

            public string Name { get; private set; }
            public string Value { get; set; }
        }
    }
}
