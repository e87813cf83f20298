/*
 * Holds a YAML entry as a name paired with either a text value or a list of child entries of the
 * same type.
 */
using System.Collections.Generic;

namespace System.Fire.yaml
{
    class ymlValue
    {
        private List<ymlValue> _sub = new List<ymlValue>();
        private string _name = "";
        private string _value = "";

        public ymlValue(string Line)
        {
        }

        public ymlValue(string Name, string Value)
        {
            _name = Name;
            _value = Value;
        }

        public ymlValue(string Name, List<ymlValue> SubItems)
        {
            _name = Name;
            // A null SubItems keeps the empty list from the field initializer, so _sub is never
            // set to null here.
            if (SubItems != null)
                _sub = SubItems;
        }

        public string Value {
            // Reading Value goes through ToString.
            get { return this.ToString(); }
            set { ; }
        }

        public override string ToString()
        {
            string val = "";
            
            return val;
        }

    }
}
