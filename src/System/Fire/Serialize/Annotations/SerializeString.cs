/*
 * Attribute for properties that pairs an ArraySize with a StringEncoding, both fixed in the
 * constructor and exposed read-only. It holds no logic, so any effect comes from code that reads
 * Size and Encoding.
 */
using System.Fire.Serialize.Property;

namespace System.Fire.Serialize.Annotations
{
    /// <summary>
    /// Allowed on properties only, whereas SerializeIgnore may also mark fields.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class SerializeString : Attribute
    {
        private ArraySize _size;
        private StringEncoding _encoding;

        public SerializeString(ArraySize size, StringEncoding encoding)
        {
            this._size = size;
            this._encoding = encoding;
        }

        /// <summary>
        /// die LängenAnnotation
        /// </summary>
        public virtual ArraySize Size
        {
            get { return this._size; }
        }

        /// <summary>
        /// die Zeichenkodierung
        /// </summary>
        public virtual StringEncoding Encoding
        {
            get { return this._encoding; }
        }
    }
}
