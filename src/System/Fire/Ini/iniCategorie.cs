using System.Collections.Generic;

namespace System.Fire.Ini
{
    /// <summary>
    /// One section of a settings file: a name and its key/value lines in file order, tied to the
    /// handle that owns it.
    /// </summary>
    public class iniCategorie
    {
        private string _name;
        private iniHandle _Handle;
        private List<iniValue> _values = new List<iniValue>();
        private bool _hasChanged = false;

        public bool hasChanged
        {
            get { return _hasChanged;}
            // Setting the flag also sets it on the handle, so clearing it here clears the whole
            // file's flag as well.
            set
            {
                _Handle.hasChanged = value;
                _hasChanged = value;
            }
        }

        /// <summary>
        /// erstellt eine Ini Kategorie
        /// </summary>
        /// <param name="Name">der Name der Kategorie</param>
        public iniCategorie(iniHandle Handler, string Name)
        {
            _name = Name;
            _Handle = Handler;
            // A new section counts as a change, so a file with only added sections is still seen
            // as unsaved.
            hasChanged = true;
            _Handle.hasChanged = true;
        }

        /// <summary>
        /// holt eine Ini Variable mit gegebenem Namen
        /// </summary>
        /// <param name="VariableName">der Variablen Name</param>
        public iniValue this[string VariableName]
        {
            // Reading an unknown key through the indexer adds it with an empty value rather than
            // returning null.
            get { return Value(VariableName); }
        }

        /// <summary>
        /// der Kategorie-Name
        /// </summary>
        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                hasChanged = true;
                _Handle.hasChanged = true;
                _name = value;
            }
        }

        public override string ToString()
        {
            // Output is the header line followed by one "name = value" line per key, joined with
            // CRLF and no trailing line break.
            string str = "[" + _name + "]";
            foreach (iniValue val in this._values)
            {
                str += "\r\n" + val.ToString();
            }
            return str;
        }

        /// <summary>
        /// die Ini Datei
        /// </summary>
        public iniHandle Ini
        {
            get { return _Handle; }
        }


        /// <summary>
        /// prüft ob ein Wert existiert
        /// </summary>
        /// <param name="ValueName">der Key-Name</param>
        /// <returns>TRUE falls der Wert existiert, sonnst FALSE</returns>
        public bool HasValue(string ValueName)
        {
            foreach (iniValue val in this._values)
            {
                // Key names compare case-insensitively, so "Port" and "PORT" are the same key.
                if (val.Name.ToLower() == ValueName.ToLower())
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Holt eine Variable mit gegebenem namen
        /// </summary>
        /// <param name="Name">Variablenname</param>
        /// <returns></returns>
        public iniValue Value(string Name)
        {
            foreach (iniValue val in this._values)
            {
                if (val.Name.ToLower() == Name.ToLower())
                {
                    return val;
                }
            }
            // Only the local flag is set directly; the handle is flagged through the new value's
            // constructor.
            _hasChanged = true;
            // A lookup miss creates and appends the key, so repeated lookups never add duplicates
            // but any lookup can grow the section.
            iniValue val2 = new iniValue(_Handle, this, Name);
            this._values.Add(val2);
            return val2;
        }
        /// <summary>
        /// Eine Variable der Kategorie anhand ihres Index
        /// </summary>
        /// <param name="ID">der Index</param>
        /// <returns></returns>
        public iniValue Value(int ID)
        {
            // Negative indexes are not checked and throw from the list; indexes past the end
            // return null.
            if (ID < this._values.Count)
                return this._values[ID];
            return null;
        }

        /// <summary>
        /// dient als konstuktor und holt eine KeyValue mit dem Namen "Name" und Wert "Default".
        /// wird der Wert nicht gefunden, wird ein neuer KeyValue mit gegebenem Default-Wert erstellt.
        /// </summary>
        /// <param name="Name">der Key des KeyValues</param>
        /// <param name="Default">der Wert</param>
        /// <returns></returns>
        public iniValue Value(string Name, string Default)
        {
            foreach (iniValue val in this._values)
            {
                if (val.Name.ToLower() == Name.ToLower())
                {
                    return val;
                }
            }
            // The default is applied only when the key is new; an existing key keeps its stored
            // value even if empty.
            _hasChanged = true;
            iniValue val2 = new iniValue(_Handle, this, Name);
            val2.Value = Default;
            this._values.Add(val2);
            return val2;
        }
        /// <summary>
        /// dient als konstuktor und holt eine KeyValue mit dem Namen "Name" und Wert "Default".
        /// wird der Wert nicht gefunden, wird ein neuer KeyValue mit gegebenem Default-Wert erstellt.</summary>
        /// <param name="Name">der Key des KeyValues</param>
        /// <param name="Default">der Wert</param>
        /// <returns></returns>
        public iniValue Value(string Name, short Default)
        {
            foreach (iniValue val in this._values)
            {
                if (val.Name.ToLower() == Name.ToLower())
                {
                    return val;
                }
            }
            _hasChanged = true;
            iniValue val2 = new iniValue(_Handle, this, Name);
            val2.Int16 = Default;
            this._values.Add(val2);
            return val2;
        }
        /// <summary>
        /// dient als konstuktor und holt eine KeyValue mit dem Namen "Name" und Wert "Default".
        /// wird der Wert nicht gefunden, wird ein neuer KeyValue mit gegebenem Default-Wert erstellt.</summary>
        /// <param name="Name">der Key des KeyValues</param>
        /// <param name="Default">der Wert</param>
        /// <returns></returns>
        public iniValue Value(string Name, int Default)
        {
            foreach (iniValue val in this._values)
            {
                if (val.Name.ToLower() == Name.ToLower())
                {
                    return val;
                }
            }
            _hasChanged = true;
            iniValue val2 = new iniValue(_Handle, this, Name);
            val2.Int32 = Default;
            this._values.Add(val2);
            return val2;
        }
        /// <summary>
        /// dient als konstuktor und holt eine KeyValue mit dem Namen "Name" und Wert "Default".
        /// wird der Wert nicht gefunden, wird ein neuer KeyValue mit gegebenem Default-Wert erstellt.</summary>
        /// <param name="Name">der Key des KeyValues</param>
        /// <param name="Default">der Wert</param>
        /// <returns></returns>
        public iniValue Value(string Name, long Default)
        {
            foreach (iniValue val in this._values)
            {
                if (val.Name.ToLower() == Name.ToLower())
                {
                    return val;
                }
            }
            _hasChanged = true;
            iniValue val2 = new iniValue(_Handle, this, Name);
            val2.Int64 = Default;
            this._values.Add(val2);
            return val2;
        }
        /// <summary>
        /// dient als konstuktor und holt eine KeyValue mit dem Namen "Name" und Wert "Default".
        /// wird der Wert nicht gefunden, wird ein neuer KeyValue mit gegebenem Default-Wert erstellt.</summary>
        /// <param name="Name">der Key des KeyValues</param>
        /// <param name="Default">der Wert</param>
        /// <returns></returns>
        public iniValue Value(string Name, bool Default)
        {
            foreach (iniValue val in this._values)
            {
                if (val.Name.ToLower() == Name.ToLower())
                {
                    return val;
                }
            }
            _hasChanged = true;
            iniValue val2 = new iniValue(_Handle, this, Name);
            val2.Bool = Default;
            this._values.Add(val2);
            return val2;
        }
        /// <summary>
        /// dient als konstuktor und holt eine KeyValue mit dem Namen "Name" und Wert "Default".
        /// wird der Wert nicht gefunden, wird ein neuer KeyValue mit gegebenem Default-Wert erstellt.</summary>
        /// <param name="Name">der Key des KeyValues</param>
        /// <param name="Default">der Wert</param>
        /// <returns></returns>
        public iniValue Value(string Name, double Default)
        {
            foreach (iniValue val in this._values)
            {
                if (val.Name.ToLower() == Name.ToLower())
                {
                    return val;
                }
            }
            _hasChanged = true;
            iniValue val2 = new iniValue(_Handle, this, Name);
            val2.Double = Default;
            this._values.Add(val2);
            return val2;
        }
        /// <summary>
        /// dient als konstuktor und holt eine KeyValue mit dem Namen "Name" und Wert "Default".
        /// wird der Wert nicht gefunden, wird ein neuer KeyValue mit gegebenem Default-Wert erstellt.</summary>
        /// <param name="Name">der Key des KeyValues</param>
        /// <param name="Default">der Wert</param>
        /// <returns></returns>
        public iniValue Value(string Name, byte Default)
        {
            foreach (iniValue val in this._values)
            {
                if (val.Name.ToLower() == Name.ToLower())
                {
                    return val;
                }
            }
            _hasChanged = true;
            iniValue val2 = new iniValue(_Handle, this, Name);
            val2.Byte = Default;
            this._values.Add(val2);
            return val2;
        }
    }
}
