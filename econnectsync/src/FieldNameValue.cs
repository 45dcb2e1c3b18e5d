/*
 * A name/value pair; ConnectionFiles.PrepareExpression replaces "{Name}" with Value, and a null
 * Value counts as empty.
 */
namespace econnect.sync
{
    public class FieldNameValue
    {
        public string Name { get; set; }

        public string Value { get; set; }

        public FieldNameValue()
        {
        }

        public FieldNameValue(string name, string value)
        {
            Name = name;
            Value = value;
        }
    }
}
