namespace EncodingEditing
{
    /// <summary>An entry of the encoding list: the text shown and the value it stands for.</summary>
    class EncodingListItem
    {
        private string text;
        private object value;

        public EncodingListItem(string text, object value)
        {
            this.text = text;
            this.value = value;
        }

        public object GetValue()
        {
            return value;
        }

        public override string ToString()
        {
            return text;
        }
    }
}
