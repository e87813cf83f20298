/*
 * Attribute for properties that stores an ArraySize given at construction and exposes it read-only
 * through Size. It has no behaviour of its own.
 */
using System.Fire.Serialize.Property;

namespace System.Fire.Serialize.Annotations
{
    [AttributeUsage(AttributeTargets.Property)]
    public class SerializeArray : Attribute
    {
        private ArraySize _size;

        public SerializeArray(ArraySize size)
        {
            this._size = size;
        }

        /// <summary>
        /// die LängenAnnotation
        /// </summary>
        public virtual ArraySize Size
        {
            get { return this._size; }
        }
    }
}
