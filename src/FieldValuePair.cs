/*
 * One custom-request field and its value template, with a parameterless constructor that empties
 * both so XmlSerializer can create it.
 */
using System;

namespace TrueIPsvc
{
    [Serializable]
    public class FieldValuePair
    {
        public string Field;
        public string Value;

        public FieldValuePair()
        {
            this.Field = this.Value = string.Empty;
        }
        public FieldValuePair(string field, string value)
        {
            this.Field = field;
            this.Value = value;
        }
    }
}
