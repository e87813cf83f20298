using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.IO;
using System.Text;

namespace System.Fire.Ini
{
    /// <summary>
    /// Holds a whole settings file as an ordered list of sections and tracks whether anything
    /// changed since the last load or save.
    /// </summary>
    public class iniHandle
    {
        private string _file;
        public bool hasChanged
        {
            get { return _hasChanged; }
            set
            {
                _hasChanged = value;
            }
        }
        /// <summary>
        /// Sections are kept in file order, and ToString writes them back in that order.
        /// </summary>
        private List<iniCategorie> _categorie = new List<iniCategorie>();
        private bool _hasChanged = false;

        /// <summary>
        /// erstellt einen IniHandle und lädt die Datei mit gegebenem Pfad
        /// </summary>
        /// <param name="Path">der Pfad</param>
        public iniHandle(string Path)
        {
            // The path is stored before loading so Save and Load without arguments use it even
            // when the file does not exist yet.
            _file = Path;
            this.Load(Path);
        }

        /// <summary>
        /// holt die CategorieName Category aus der Inidatei und erstellt eine neue falls diese nicht gefunden wird
        /// </summary>
        /// <param name="CategorieName">der Categoriename</param>
        /// <returns></returns>
        public iniCategorie this[string CategorieName]
        {
            // Reading an unknown section adds it, so a later Save writes an empty header for it.
            get { return Categorie(CategorieName); }
        }

        /// <summary>
        /// holt die VariableName Variable aus der Kategorie CategorieName und erstellt die Categorie, sowie eine neue Variable falls diese nicht gefunden werden
        /// </summary>
        /// <param name="CategorieName">der Categoriename</param>
        /// <returns></returns>
        public iniValue this[string CategorieName, string VariableName]
        {
            get { return Value(CategorieName, VariableName); }
        }

        /// <summary>
        /// Der Dateipfad der Datei
        /// </summary>
        public string FilePath
        {
            get { return _file; }
            set { _file = value; }
        }

        public override string ToString()
        {
            string str = "";
            foreach (iniCategorie cat in this._categorie)
            {
                // Sections are separated by one blank line; no separator goes before the first.
                str += (str == "" ? "" : "\r\n\r\n") + cat.ToString();
            }
            return str;
        }

        /// <summary>
        /// lädt die Datei an gegebenem Speicherort
        /// </summary>
        /// <returns>war erfolgreich</returns>
        public bool Load()
        {
            return this.Load(_file);
        }

        /// <summary>
        /// prüft ob eine gewisse Kategorie existiert
        /// </summary>
        /// <param name="CategorieName">der Kategoriename</param>
        /// <returns>TRUE falls die Kategorie existiert, sonnst FALSE</returns>
        public bool HasCategorie(string CategorieName)
        {
            // Section names compare case-insensitively, the same as in Categorie and Value.
            foreach (iniCategorie cat in this._categorie)
            {
                if (cat.Name.ToLower() == CategorieName.ToLower())
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// prüft ob ein gewisser Wert in einer Kategorie existiert
        /// </summary>
        /// <param name="ValueName">der Key-Name</param>
        /// <returns>TRUE falls der Wert existiert, sonnst FALSE</returns>
        public bool HasValue(string CategorieName, string ValueName)
        {
            foreach (iniCategorie cat in this._categorie)
            {
                if (cat.Name.ToLower() == CategorieName.ToLower())
                {
                    // Only the first section with a matching name is checked.
                    return cat.HasValue(ValueName);
                }
            }
            return false;
        }

        /// <summary>
        /// lädt die Datei an gegebenem Speicherort
        /// </summary>
        /// <param name="Path">der Dateipfad</param>
        /// <returns>war erfolgreich</returns>
        public bool Load(string Path)
        {
            // A missing file returns false and leaves the current sections and flags as they are.
            if (System.IO.File.Exists(Path))
            {
                // Keys before the first header go into a section with an empty name, which is
                // created on demand.
                string CValName = "";
                StreamReader sr = new StreamReader(Path, System.Text.Encoding.UTF8);
                // Keys may hold only letters, digits, hyphens and underscores; other lines, such
                // as comments, are skipped and lost on Save.
                Regex val = new Regex("^(?<name>[a-zA-Z0-9\\-_]+)[\\s\\t]*=(?<value>.*)$", RegexOptions.Multiline);
                while (!sr.EndOfStream)
                {
                    string str = sr.ReadLine();
                    // A header needs the brackets at both ends of the line with no spaces around
                    // them; "[a] " is not a header.
                    if (str.StartsWith("[") && str.EndsWith("]"))
                    {
                        CValName = str.Substring(1, str.Length - 2);
                        // Calling Categorie here keeps empty sections and merges repeated headers
                        // into the first one with that name.
                        this.Categorie(CValName);
                    }
                    else
                    {
                        Match match = val.Match(str);
                        if (match.Success)
                        {
                            // A repeated key overwrites the earlier value; values are trimmed, so
                            // surrounding spaces are not kept.
                            this.Categorie(CValName).Value(match.Groups["name"].Value).Value = (match.Groups["value"].Value.Trim());
                        }
                    }
                }
                sr.Close();
                // Loading marks everything unchanged, undoing the flags that creating sections and
                // keys just set.
                _hasChanged = false;
                // Sections created before this load keep their values; Load merges into the
                // current content and does not clear it.
                for (int i = 0; i < this._categorie.Count; i++)
                    _categorie[i].hasChanged = false;
                return true;
            }
            return false;
        }

        /// <summary>
        /// speichert an gegebenem Speicherort
        /// </summary>
        public void Save()
        {
            this.Save(_file);
        }

        /// <summary>
        /// speichert an gegebenem Speicherort
        /// </summary>
        /// <param name="Path">der Speicherort</param>
        public void Save(string Path)
        {
            if (System.IO.File.Exists(Path))
                System.IO.File.Delete(Path);
            // The file is rewritten from ToString; the writer's default encoding is UTF-8,
            // matching what Load reads.
            using (StreamWriter writer = new StreamWriter(Path))
                writer.Write(ToString());
            // Flags are cleared only after the write has finished, so a failed write leaves them
            // set.
            _hasChanged = false;
            for (int i = 0; i < this._categorie.Count; i++)
                _categorie[i].hasChanged = false;
        }

        /// <summary>
        /// Sucht innerhalb der Ini nach einer Kategorie für die gilt: [Variable = WhereValueIs]
        /// </summary>
        /// <param name="Variable">die Variable die geprüft werden soll</param>
        /// <param name="WhereValueIs">der Vergleichsstring</param>
        /// <returns></returns>
        public iniCategorie GetCategoryWhereValueIs(string Variable, string WhereValueIs)
        {
            // Returns the first section in file order whose key matches; both sides are trimmed
            // before comparing.
            for (int i = 0; i < this._categorie.Count; i++)
            {
                // HasValue is checked first so that the search does not add the key to every
                // section it looks at.
                if (_categorie[i].HasValue(Variable))
                    if (_categorie[i].Value(Variable).Value.Trim() == WhereValueIs.Trim())
                        return _categorie[i];
            }
            return null;
        }

        /// <summary>
        /// Sucht innerhalb der Ini nach einer Kategorie für die gilt: [Variable = WhereValueIs]
        /// </summary>
        /// <param name="Variable">die Variable die geprüft werden soll</param>
        /// <param name="WhereValueIs">der Vergleichswert</param>
        /// <returns></returns>
        public iniCategorie GetCategoryWhereValueIs(string Variable, bool WhereValueIs)
        {
            for (int i = 0; i < this._categorie.Count; i++)
            {
                if (_categorie[i].HasValue(Variable))
                    if (_categorie[i].Value(Variable).Bool == WhereValueIs)
                        return _categorie[i];
            }
            return null;
        }

        /// <summary>
        /// Sucht innerhalb der Ini nach einer Kategorie für die gilt: [Variable = WhereValueIs]
        /// </summary>
        /// <param name="Variable">die Variable die geprüft werden soll</param>
        /// <param name="WhereValueIs">der Vergleichswert</param>
        /// <returns></returns>
        public iniCategorie GetCategoryWhereValueIs(string Variable, int WhereValueIs)
        {
            for (int i = 0; i < this._categorie.Count; i++)
            {
                if (_categorie[i].HasValue(Variable))
                    if (_categorie[i].Value(Variable).Int32 == WhereValueIs)
                        return _categorie[i];
            }
            return null;
        }

        /// <summary>
        /// Sucht innerhalb der Ini nach einer Kategorie für die gilt: [Variable = WhereValueIs]
        /// </summary>
        /// <param name="Variable">die Variable die geprüft werden soll</param>
        /// <param name="WhereValueIs">der Vergleichswert</param>
        /// <returns></returns>
        public iniCategorie GetCategoryWhereValueIs(string Variable, short WhereValueIs)
        {
            for (int i = 0; i < this._categorie.Count; i++)
            {
                if (_categorie[i].HasValue(Variable))
                    if (_categorie[i].Value(Variable).Int16 == WhereValueIs)
                        return _categorie[i];
            }
            return null;
        }

        /// <summary>
        /// Sucht innerhalb der Ini nach einer Kategorie für die gilt: [Variable = WhereValueIs]
        /// </summary>
        /// <param name="Variable">die Variable die geprüft werden soll</param>
        /// <param name="WhereValueIs">der Vergleichswert</param>
        /// <returns></returns>
        public iniCategorie GetCategoryWhereValueIs(string Variable, long WhereValueIs)
        {
            for (int i = 0; i < this._categorie.Count; i++)
            {
                if (_categorie[i].HasValue(Variable))
                    if (_categorie[i].Value(Variable).Int64 == WhereValueIs)
                        return _categorie[i];
            }
            return null;
        }

        /// <summary>
        /// Sucht innerhalb der Ini nach einer Kategorie für die gilt: [Variable = WhereValueIs]
        /// </summary>
        /// <param name="Variable">die Variable die geprüft werden soll</param>
        /// <param name="WhereValueIs">der Vergleichswert</param>
        /// <returns></returns>
        public iniCategorie GetCategoryWhereValueIs(string Variable, decimal WhereValueIs)
        {
            for (int i = 0; i < this._categorie.Count; i++)
            {
                if (_categorie[i].HasValue(Variable))
                    if (_categorie[i].Value(Variable).Decimal == WhereValueIs)
                        return _categorie[i];
            }
            return null;
        }

        /// <summary>
        /// Sucht innerhalb der Ini nach einer Kategorie für die gilt: [Variable = WhereValueIs]
        /// </summary>
        /// <param name="Variable">die Variable die geprüft werden soll</param>
        /// <param name="WhereValueIs">der Vergleichswert</param>
        /// <returns></returns>
        public iniCategorie GetCategoryWhereValueIs(string Variable, double WhereValueIs)
        {
            for (int i = 0; i < this._categorie.Count; i++)
            {
                if (_categorie[i].HasValue(Variable))
                    if (_categorie[i].Value(Variable).Double == WhereValueIs)
                        return _categorie[i];
            }
            return null;
        }

        /// <summary>
        /// Sucht innerhalb der Ini nach einer Kategorie für die gilt: [Variable = WhereValueIs]
        /// </summary>
        /// <param name="Variable">die Variable die geprüft werden soll</param>
        /// <param name="WhereValueIs">der Vergleichsstring</param>
        /// <returns></returns>
        public iniCategorie GetCategoryWhereValueIs(string Variable, string WhereValueIs, bool bIgnoreCase)
        {
            for (int i = 0; i < this._categorie.Count; i++)
            {
                if (_categorie[i].HasValue(Variable))
                    if (bIgnoreCase == false && _categorie[i].Value(Variable).Value.Trim() == WhereValueIs.Trim() ||
                        bIgnoreCase == true && _categorie[i].Value(Variable).Value.Trim().ToLower() == WhereValueIs.Trim().ToLower())
                        return _categorie[i];
            }
            return null;
        }

        /// <summary>
        /// holt die CategorieName Category aus der Inidatei und erstellt eine neue falls diese nicht gefunden wird
        /// </summary>
        /// <param name="Name">der Categoriename</param>
        /// <returns></returns>
        public iniCategorie Categorie(string Name)
        {
            foreach (iniCategorie cat in this._categorie)
            {
                // Lookup is case-insensitive; a new section keeps the spelling of the first name
                // used for it.
                if (cat.Name.ToLower() == Name.ToLower())
                {
                    return cat;
                }
            }
            iniCategorie cat2 = new iniCategorie(this, Name);
            this._categorie.Add(cat2);
            _hasChanged = true;
            cat2.hasChanged = true;
            return cat2;
        }

        /// <summary>
        /// Listet alle Kategorien auf
        /// </summary>
        public List<iniCategorie> Categories
        {
            get { return _categorie; }
        }

        /// <summary>
        /// holt die VariableName Variable aus der Kategorie CategorieName und erstellt die Categorie, sowie eine neue Variable falls diese nicht gefunden werden
        /// </summary>
        /// <param name="CategorieName">der Categoriename</param>
        /// <returns></returns>
        public iniValue Value(string CategorieName, string ValueName)
        {
            // Creates the section and the key if either is missing, so the result is never null.
            foreach (iniCategorie cat in this._categorie)
            {
                if (cat.Name.ToLower() == CategorieName.ToLower())
                {
                    return cat.Value(ValueName);
                }
            }
            iniCategorie cat2 = new iniCategorie(this, CategorieName);
            this._categorie.Add(cat2);
            _hasChanged = true;
            cat2.hasChanged = true;
            return cat2.Value(ValueName);
        }
        /// <summary>
        /// holt die VariableName Variable aus der Kategorie CategorieName und erstellt die Categorie, sowie eine neue Variable falls diese nicht gefunden werden
        /// </summary>
        /// <param name="CategorieName">der Categoriename</param>
        /// <param name="ValueName">der Variablenname</param>
        /// <param name="Default">der defaultwert</param>
        /// <returns></returns>
        public iniValue Value(string CategorieName, string ValueName, string Default)
        {
            // The default is applied only when the key is new in that section.
            foreach (iniCategorie cat in this._categorie)
            {
                if (cat.Name.ToLower() == CategorieName.ToLower())
                {
                    return cat.Value(ValueName, Default);
                }
            }
            iniCategorie cat2 = new iniCategorie(this, CategorieName);
            this._categorie.Add(cat2);
            _hasChanged = true;
            cat2.hasChanged = true;
            return cat2.Value(ValueName, Default);
        }
        /// <summary>
        /// holt die VariableName Variable aus der Kategorie CategorieName und erstellt die Categorie, sowie eine neue Variable falls diese nicht gefunden werden
        /// </summary>
        /// <param name="CategorieName">der Categoriename</param>
        /// <param name="ValueName">der Variablenname</param>
        /// <param name="Default">der defaultwert</param>
        /// <returns></returns>
        public iniValue Value(string CategorieName, string ValueName, short Default)
        {
            foreach (iniCategorie cat in this._categorie)
            {
                if (cat.Name.ToLower() == CategorieName.ToLower())
                {
                    return cat.Value(ValueName, Default);
                }
            }
            iniCategorie cat2 = new iniCategorie(this, CategorieName);
            this._categorie.Add(cat2);
            _hasChanged = true;
            cat2.hasChanged = true;
            return cat2.Value(ValueName, Default);
        }
        /// <summary>
        /// holt die VariableName Variable aus der Kategorie CategorieName und erstellt die Categorie, sowie eine neue Variable falls diese nicht gefunden werden
        /// </summary>
        /// <param name="CategorieName">der Categoriename</param>
        /// <param name="ValueName">der Variablenname</param>
        /// <param name="Default">der defaultwert</param>
        /// <returns></returns>
        public iniValue Value(string CategorieName, string ValueName, int Default)
        {
            foreach (iniCategorie cat in this._categorie)
            {
                if (cat.Name.ToLower() == CategorieName.ToLower())
                {
                    return cat.Value(ValueName, Default);
                }
            }
            iniCategorie cat2 = new iniCategorie(this, CategorieName);
            this._categorie.Add(cat2);
            _hasChanged = true;
            cat2.hasChanged = true;
            return cat2.Value(ValueName, Default);
        }
        /// <summary>
        /// holt die VariableName Variable aus der Kategorie CategorieName und erstellt die Categorie, sowie eine neue Variable falls diese nicht gefunden werden
        /// </summary>
        /// <param name="CategorieName">der Categoriename</param>
        /// <param name="ValueName">der Variablenname</param>
        /// <param name="Default">der defaultwert</param>
        /// <returns></returns>
        public iniValue Value(string CategorieName, string ValueName, long Default)
        {
            foreach (iniCategorie cat in this._categorie)
            {
                if (cat.Name.ToLower() == CategorieName.ToLower())
                {
                    return cat.Value(ValueName, Default);
                }
            }
            iniCategorie cat2 = new iniCategorie(this, CategorieName);
            this._categorie.Add(cat2);
            _hasChanged = true;
            cat2.hasChanged = true;
            return cat2.Value(ValueName, Default);
        }
        /// <summary>
        /// holt die VariableName Variable aus der Kategorie CategorieName und erstellt die Categorie, sowie eine neue Variable falls diese nicht gefunden werden
        /// </summary>
        /// <param name="CategorieName">der Categoriename</param>
        /// <param name="ValueName">der Variablenname</param>
        /// <param name="Default">der defaultwert</param>
        /// <returns></returns>
        public iniValue Value(string CategorieName, string ValueName, double Default)
        {
            foreach (iniCategorie cat in this._categorie)
            {
                if (cat.Name.ToLower() == CategorieName.ToLower())
                {
                    return cat.Value(ValueName, Default);
                }
            }
            iniCategorie cat2 = new iniCategorie(this, CategorieName);
            this._categorie.Add(cat2);
            _hasChanged = true;
            cat2.hasChanged = true;
            return cat2.Value(ValueName, Default);
        }
        /// <summary>
        /// holt die VariableName Variable aus der Kategorie CategorieName und erstellt die Categorie, sowie eine neue Variable falls diese nicht gefunden werden
        /// </summary>
        /// <param name="CategorieName">der Categoriename</param>
        /// <param name="ValueName">der Variablenname</param>
        /// <param name="Default">der defaultwert</param>
        /// <returns></returns>
        public iniValue Value(string CategorieName, string ValueName, byte Default)
        {
            foreach (iniCategorie cat in this._categorie)
            {
                if (cat.Name.ToLower() == CategorieName.ToLower())
                {
                    return cat.Value(ValueName, Default);
                }
            }
            iniCategorie cat2 = new iniCategorie(this, CategorieName);
            this._categorie.Add(cat2);
            _hasChanged = true;
            cat2.hasChanged = true;
            return cat2.Value(ValueName, Default);
        }
        /// <summary>
        /// holt die VariableName Variable aus der Kategorie CategorieName und erstellt die Categorie, sowie eine neue Variable falls diese nicht gefunden werden
        /// </summary>
        /// <param name="CategorieName">der Categoriename</param>
        /// <param name="ValueName">der Variablenname</param>
        /// <param name="Default">der defaultwert</param>
        /// <returns></returns>
        public iniValue Value(string CategorieName, string ValueName, bool Default)
        {
            foreach (iniCategorie cat in this._categorie)
            {
                if (cat.Name.ToLower() == CategorieName.ToLower())
                {
                    return cat.Value(ValueName, Default);
                }
            }
            iniCategorie cat2 = new iniCategorie(this, CategorieName);
            // The section is flagged before it is added, unlike the other overloads; the result is
            // the same.
            _hasChanged = true;
            cat2.hasChanged = true;
            this._categorie.Add(cat2);
            return cat2.Value(ValueName, Default);
        }
    }
}
