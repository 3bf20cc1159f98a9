namespace Melletor.Domain
{
    /// <summary>
    /// A key with an editable value, for lists the view binds to.
    /// </summary>
    public class BindableKeyValue
    {
        public BindableKeyValue(string key, string value)
        {
            Key = key;
            Value = value;
        }

        public string Key { get; set; }

        public string Value { get; set; }
    }
}
