namespace SyvaRa.DataObjects
{
    /// <summary>
    /// One labelled value of a record; Type is "text", "password" or "secret".
    /// </summary>
    public class RecordField : Observable
    {
        public int Id { get; set; }
        public string CreatedDate { get; set; }
        public string UpdatedDate { get; set; }

        private string _type = "text";
        public string Type { get { return _type; } set { Set(ref _type, value, "Type"); } }

        private string _label = "";
        public string Label { get { return _label; } set { Set(ref _label, value, "Label"); } }

        private string _value = "";
        public string Value { get { return _value; } set { Set(ref _value, value, "Value"); } }

        private bool _isMask;
        public bool IsMask { get { return _isMask; } set { Set(ref _isMask, value, "IsMask"); } }

        internal RecordField Copy()
        {
            return (RecordField)MemberwiseClone();
        }
    }

    /// <summary>
    /// A file attached to a record; PathFileName is its local copy, if any.
    /// </summary>
    public class RecordAttachment
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string PathFileName { get; set; }
        public bool IsDeleted { get; set; }
    }
}
