/*
 * Holds one key's name and raw text and reads or writes that text as string, quoted string,
 * integers, double, decimal, byte or bool. Each typed getter parses the stored text anew, and
 * empty or unfitting text reads as 0 or false. Most setters first compare the new value with the
 * current one, and only on a difference store it and raise hasChanged on the owning category and
 * handle. In iniCategorie that setter also raises the handle's flag. The operators read the entry
 * through a typed getter and return a plain result without changing the entry.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace System.Fire.Ini
{
    public class iniValue
    {
        private string _name;
        /// <summary>
        /// Owner links used only to raise change flags and exposed through Ini and Categorie;
        /// either may be null.
        /// </summary>
        private iniHandle _Handler;
        private iniCategorie _Categorie;
        /// <summary>
        /// Starts as empty text, so a new entry's getters see Length 0 and read 0 or false;
        /// iniHandle.Load stores the text trimmed.
        /// </summary>
        private string _value = "";

        /// <summary>
        /// erstellt einen eigenständingen IniValue
        /// </summary>
        /// <param name="Name">der Variablenname</param>
        public iniValue(iniHandle Handler, iniCategorie Categorie, string Name)
        {
            _name = Name;
            _Handler = Handler;
            _Categorie = Categorie;
            // Handle and section may be null here; every setter checks them before flagging a change.
            if (_Handler != null) _Handler.hasChanged = true;
            // Creating an entry marks both owners changed; iniHandle.Load clears every flag after
            // parsing, so only entries added after loading leave the file marked changed.
            if (_Categorie != null) _Categorie.hasChanged = true;
        }

        /// <summary>
        /// erstellt einen eigenständingen IniValue
        /// </summary>
        /// <param name="Name">der Variablenname</param>
        /// <param name="Value">der Variablenwert</param>
        public iniValue(iniHandle Handler, iniCategorie Categorie, string Name, string Value)
        {
            _name = Name;
            // The text is stored exactly as given, without the trimming Load applies and without
            // the comparison the Value setter makes.
            _value = Value;
            _Handler = Handler;
            _Categorie = Categorie;
            if (_Handler != null) _Handler.hasChanged = true;
            if (_Categorie != null) _Categorie.hasChanged = true;
        }

        /// <summary>
        /// die Ini Datei
        /// </summary>
        public iniHandle Ini
        {
            get { return _Handler; }
        }

        /// <summary>
        /// die Categorie Variable
        /// </summary>
        public iniCategorie Categorie
        {
            get { return _Categorie; }
        }

        /// <summary>
        /// der Variablenname
        /// </summary>
        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                // Renaming always raises the flags, even to the same text. Renaming to a name
                // already used in the category leaves two entries, and case-insensitive lookups in
                // iniCategorie return the earlier one.
                _name = value;
                if (_Categorie != null) _Categorie.hasChanged = true;
                if (_Handler != null) _Handler.hasChanged = true;
            }
        }

        /// <summary>
        /// numerisch?
        /// </summary>
        public bool IsNumeric
        {
            get
            {
                // Digits with an optional leading minus sign; a negative value read as an unsigned
                // type is out of its range.
                Regex reg = new Regex("^-?[0-9]+$");
                // For example "-12" matches, while " 12" and "+12" do not, so the integer getters
                // read those as 0.
                return reg.Match(_value).Success;
            }
        }

        /// <summary>
        /// numerisch bzw. double?
        /// </summary>
        public bool IsDecimal
        {
            get
            {
                // Accepts an optional minus sign and one dot or comma between digit runs, e.g. 3.5
                // or -3,5.
                Regex reg = new Regex("^-?[0-9]+(?:[\\.\\,][0-9]+)?$");
                // For example "1.5e3" and ".5" fail this pattern, so Double and Decimal read them
                // as 0.
                return reg.Match(_value).Success;
            }
        }

        /// <summary>
        /// der Variablenwert
        /// </summary>
        public string Value
        {
            get
            {
                return _value;
            }
            set
            {
                // Assigning the same text raises no flag. The comparison is case-sensitive, so
                // changing "Yes" to "yes" counts as a change.
                if (_value != value)
                {
                    _value = value;
                    if (_Categorie != null) _Categorie.hasChanged = true;
                    if (_Handler != null) _Handler.hasChanged = true;
                }
            }
        }

        /// <summary>
        /// Der Wert ohne anführungszeichen
        /// </summary>
        public string ValueQuoted
        {
            get
            {
                // Trims, then strips one pair of double quotes and after that one pair of single
                // quotes, so "'a'" wrapped in double quotes yields a. The Length > 1 test keeps a
                // lone quote character as it is.
                string _valQuo = _value.Trim();
                if (_valQuo.Length > 1 && _valQuo.StartsWith("\"") && _valQuo.EndsWith("\""))
                    _valQuo = _valQuo.Substring(1, _valQuo.Length - 2);
                if (_valQuo.Length > 1 && _valQuo.StartsWith("'") && _valQuo.EndsWith("'"))
                    _valQuo = _valQuo.Substring(1, _valQuo.Length - 2);
                return _valQuo;
            }
            set
            {
                // Null is stored as is and raises no flag. Other text is trimmed and wrapped in
                // double quotes unless already double-quoted, so 'a' becomes "'a'", which the
                // getter reads back as a. Unlike the Value setter, there is no comparison, so the
                // flags rise even for unchanged text.
                if (value == null)
                    _value = null;
                else
                {
                    string val = value.Trim();
                    if (val.StartsWith("\"") && val.EndsWith("\""))
                        _value = val;
                    else
                        _value = "\"" + val + "\"";
                    if (_Categorie != null) _Categorie.hasChanged = true;
                    if (_Handler != null) _Handler.hasChanged = true;
                }
            }
        }

        /// <summary>
        /// Der Wert als ushort im Bereich [0/(uint16)65535]
        /// </summary>
        public ushort UInt16
        {
            get
            {
                if (_value.Length == 0 || IsNumeric == false)
                    return 0;
                // Numeric text above the range, e.g. "70000", makes Convert.ToUInt16 throw an
                // OverflowException instead of reading 0.
                return Convert.ToUInt16(_value);
            }
            set
            {
                // Compares the decimal text rather than the number, so a stored "007" set to 7
                // becomes "7" and raises the flags, while "7" set to 7 changes nothing.
                if (_value != Convert.ToString(value))
                {
                    _value = Convert.ToString(value);
                    if (_Categorie != null) _Categorie.hasChanged = true;
                    if (_Handler != null) _Handler.hasChanged = true;
                }
            }
        }


        /// <summary>
        /// Der Wert als uint im Bereich [0/(uint32)4294967295]
        /// </summary>
        public uint UInt32
        {
            get
            {
                if (_value.Length == 0 || IsNumeric == false)
                    return 0;
                // Same rules as UInt16, with text above 4294967295 throwing an OverflowException.
                return Convert.ToUInt32(_value);
            }
            set
            {
                if (_value != Convert.ToString(value))
                {
                    _value = Convert.ToString(value);
                    if (_Categorie != null) _Categorie.hasChanged = true;
                    if (_Handler != null) _Handler.hasChanged = true;
                }
            }
        }


        /// <summary>
        /// Der Wert als ulong im Bereich [0/(uint64)18446744073709551615]
        /// </summary>
        public ulong UInt64
        {
            get
            {
                if (_value.Length == 0 || IsNumeric == false)
                    return 0;
                return Convert.ToUInt64(_value);
            }
            set
            {
                if (_value != Convert.ToString(value))
                {
                    // Here the flags rise before the text is stored, unlike UInt16. The outcome is
                    // the same because nothing reads the value in between.
                    if (_Categorie != null) _Categorie.hasChanged = true;
                    if (_Handler != null) _Handler.hasChanged = true;
                    _value = Convert.ToString(value);
                }
            }
        }


        /// <summary>
        /// Der Wert als short im Bereich [-32768/32767]
        /// </summary>
        public short Int16
        {
            get
            {
                if (_value.Length == 0 || IsNumeric == false)
                    return 0;
                // For example "-32769" passes IsNumeric but makes Convert.ToInt16 throw an
                // OverflowException.
                return Convert.ToInt16(_value);
            }
            set
            {
                if (_value != Convert.ToString(value))
                {
                    _value = Convert.ToString(value);
                    if (_Categorie != null) _Categorie.hasChanged = true;
                    if (_Handler != null) _Handler.hasChanged = true;
                }
            }
        }


        /// <summary>
        /// Der Wert als int im Bereich [-2147483648/2147483647]
        /// </summary>
        public int Int32
        {
            get
            {
                if (_value.Length == 0 || IsNumeric == false)
                    return 0;
                // Digit runs beyond the int range, such as "3000000000", throw an
                // OverflowException rather than reading 0.
                return Convert.ToInt32(_value);
            }
            set
            {
                if (_value != Convert.ToString(value))
                {
                    _value = Convert.ToString(value);
                    if (_Categorie != null) _Categorie.hasChanged = true;
                    if (_Handler != null) _Handler.hasChanged = true;
                }
            }
        }
        /// <summary>
        /// Der Wert als long im Bereich [-9223372036854775808/9223372036854775807]
        /// </summary>
        public long Int64
        {
            get
            {
                if (_value.Length == 0 || IsNumeric == false)
                    return 0;
                return Convert.ToInt64(_value);
            }
            set
            {
                if (_value != Convert.ToString(value))
                {
                    if (_Categorie != null) _Categorie.hasChanged = true;
                    if (_Handler != null) _Handler.hasChanged = true;
                    _value = Convert.ToString(value);
                }
            }
        }


        /// <summary>
        /// <para>Der Wert als double</para>
        /// <para>Bsp: 0.4 und 0,4 werden gelesen, geschrieben wird 0.4</para>
        /// </summary>
        public double Double
        {
            get
            {
                // For example "0,4" reads 0.4. "1,000.5" fails IsDecimal because only one
                // separator is allowed, so it reads 0.
                if (_value.Length == 0 || IsDecimal == false)
                    return 0;
                // Read and written with a dot whatever the culture; a comma is read as a dot.
                return Convert.ToDouble(_value.Replace(',', '.'), CultureInfo.InvariantCulture);
            }
            set
            {
                // Compares the numbers, not the text, so "1.0" set to 1 keeps its text and raises
                // no flag; text that is no number is always replaced.
                if (value != this.Double || !IsDecimal)
                {
                    // A stored "0,4" set to 0.4 compares equal and keeps its comma, while setting
                    // 0.5 rewrites the text as "0.5".
                    _value = Convert.ToString(value, CultureInfo.InvariantCulture);
                    if (_Categorie != null) _Categorie.hasChanged = true;
                    if (_Handler != null) _Handler.hasChanged = true;
                }
            }
        }

        /// <summary>
        /// <para>Der Wert als decimal</para>
        /// <para>Bsp: 0.4 und 0,4 werden gelesen, geschrieben wird 0.4</para>
        /// </summary>
        public decimal Decimal
        {
            get
            {
                if (_value.Length == 0 || IsDecimal == false)
                    return decimal.Zero;
                return Convert.ToDecimal(_value.Replace(',', '.'), CultureInfo.InvariantCulture);
            }
            set
            {
                // Unlike Double, this compares text, so a stored "0,4" set to 0.4m becomes "0.4"
                // and raises the flags. Trailing zeros stay, so 1.50m is written as "1.50".
                if (_value != Convert.ToString(value, CultureInfo.InvariantCulture))
                {
                    _value = Convert.ToString(value, CultureInfo.InvariantCulture);
                    if (_Categorie != null) _Categorie.hasChanged = true;
                    if (_Handler != null) _Handler.hasChanged = true;
                }
            }
        }

        /// <summary>
        /// Der Wert als byte im Bereich [0/255]
        /// </summary>
        public byte Byte
        {
            get
            {
                if (_value.Length == 0 || IsNumeric == false)
                    return 0;
                // Values above 255, e.g. "300", make Convert.ToByte throw an OverflowException.
                return Convert.ToByte(_value);
            }
            set
            {
                if (_value != Convert.ToString(value))
                {
                    _value = Convert.ToString(value);
                    if (_Categorie != null) _Categorie.hasChanged = true;
                    if (_Handler != null) _Handler.hasChanged = true;
                }
            }
        }

        /// <summary>
        /// der Wert als bool stehend für: [true/1/"True"/"Yes"/"Y"] = TRUE
        /// </summary>
        public bool Bool
        {
            get
            {
                // Y, yes and true match in any letter case, and 1 only as the digit. Anything
                // else, including "0", "no" and empty text, reads false.
                return (_value.ToLower() == "y" || _value == "1" || _value.ToLower() == "yes" || _value.ToLower() == "true") ? true : false;
            }
            set
            {
                // Compares meanings, not text: a stored "Yes" set to true stays "Yes" with no
                // flag. Only a change of meaning rewrites the text as "True" or "False".
                bool bVal = (_value.ToLower() == "y" || _value == "1" || _value.ToLower() == "yes" || _value.ToLower() == "true") ? true : false;
                if (bVal != value)
                {
                    _value = (value == true) ? "True" : "False";
                    if (_Categorie != null) _Categorie.hasChanged = true;
                    if (_Handler != null) _Handler.hasChanged = true;
                }
            }
        }

        public override string ToString()
        {
            // Produces the line Save writes. Load's pattern allows spaces before the equals sign
            // and trims the value, so the line reads back the same if the name uses only letters,
            // digits, hyphen and underscore.
            return this._name + " = " + this._value;
        }

        //######### Operatoren
        public static string operator +(iniValue a, string b)
        {
            // Joins the raw text, so an entry holding "5" plus "1" gives "51", not 6. A null on
            // either side gives null rather than text.
            if (a == null || b == null)
                return null;
            return a.Value + b;
        }

        public static byte operator +(iniValue a, byte b)
        {
            if (a == null)
                return 0;
            // Reads through Int16, then casts without a range check, so 250 + 10 wraps to 4.
            return (byte)(a.Int16 + b);
        }

        public static Int16 operator +(iniValue a, Int16 b)
        {
            if (a == null)
                return 0;
            return (Int16)(a.Int16 + b);
        }

        public static Int32 operator +(iniValue a, int b)
        {
            if (a == null)
                return 0;
            return a.Int32 + b;
        }

        public static Int64 operator +(iniValue a, Int64 b)
        {
            if (a == null)
                return 0;
            return a.Int64 + b;
        }

        public static string operator +(iniValue a, iniValue b)
        {
            // Joins the raw texts, treating a null side as empty, so "2" + "3" gives "23" and two
            // nulls give empty text.
            if (a == null && b == null)
                return "";
            if (a == null)
                return b._value;
            if (b == null)
                return a._value;
            return a._value + b._value;
        }

        public static byte operator -(iniValue a, byte b)
        {
            if (a == null)
                return 0;
            // The byte cast wraps, so an entry holding 3 minus 5 gives 254.
            return (byte)(a.Int16 - b);
        }

        public static Int16 operator -(iniValue a, Int16 b)
        {
            if (a == null)
                return 0;
            return (Int16)(a.Int16 - b);
        }

        public static Int32 operator -(iniValue a, int b)
        {
            if (a == null)
                return 0;
            return a.Int32 - b;
        }

        public static Int64 operator -(iniValue a, Int64 b)
        {
            if (a == null)
                return 0;
            return a.Int64 - b;
        }

        public static double operator -(iniValue a, iniValue b)
        {
            // A null side gives 0. Otherwise both sides are read through Double, so text that is
            // not a number counts as 0.
            if (a == null || b == null)
                return 0;
            return a.Double - b.Double;
        }

        public static byte operator *(iniValue a, byte b)
        {
            if (a == null)
                return 0;
            // Multiplies in int, then casts, so 20 * 20 = 400 becomes 144 as a byte.
            return (byte)(a.Int16 * b);
        }

        public static Int16 operator *(iniValue a, Int16 b)
        {
            if (a == null)
                return 0;
            return (Int16)(a.Int16 * b);
        }

        public static Int32 operator *(iniValue a, int b)
        {
            if (a == null)
                return 0;
            return a.Int32 * b;
        }

        public static Int64 operator *(iniValue a, Int64 b)
        {
            if (a == null)
                return 0;
            return a.Int64 * b;
        }

        public static double operator *(iniValue a, iniValue b)
        {
            if (a == null || b == null)
                return 0;
            return a.Double * b.Double;
        }

        public static byte operator /(iniValue a, byte b)
        {
            if (a == null)
                return 0;
            // A zero divisor throws a DivideByZeroException, and integer division truncates, e.g.
            // 7 / 2 gives 3.
            return (byte)(a.Int16 / b);
        }

        public static Int16 operator /(iniValue a, Int16 b)
        {
            if (a == null)
                return 0;
            return (Int16)(a.Int16 / b);
        }

        public static Int32 operator /(iniValue a, int b)
        {
            if (a == null)
                return 0;
            return a.Int32 / b;
        }

        public static Int64 operator /(iniValue a, Int64 b)
        {
            if (a == null)
                return 0;
            return a.Int64 / b;
        }

        public static double operator /(iniValue a, iniValue b)
        {
            if (a == null || b == null)
                return 0;
            // Double division throws nothing for zero: 1 / 0 gives positive infinity and 0 / 0
            // gives NaN.
            return a.Double / b.Double;
        }
    }
}
