namespace eZdravieServer
{
    /// <summary>
    /// Položka ComboBoxu: zobrazený text a hodnota
    /// </summary>
    public class ComboBoxItem<T>
    {
        public string Text { get; }
        public T Value { get; }

        public ComboBoxItem(string text, T value)
        {
            Text = text;
            Value = value;
        }

        public override string ToString() => Text;
    }
}
