namespace NorviVo
{
    /// <summary>
    /// One entry of a combo box: the text shown and the value behind it (the bank list of the
    /// contract dialog shows "Name, Ort (BIC: bc)" and keeps the bank code).
    /// </summary>
    class ClassBasicComboItem
    {
        public ClassBasicComboItem(string displayValue, string value)
        {
            this.DisplayValue = displayValue;
            this.Value = value;
        }

        public string DisplayValue { get; private set; }

        public string Value { get; private set; }
    }
}
