namespace DUC40
{
    // A list entry that shows its text and carries an object.
    class ComboboxItemContainer
    {
        public string Text { get; private set; }
        public object Tag { get; private set; }

        public ComboboxItemContainer(string text, object tag)
        {
            Text = text;
            Tag = tag;
        }

        public override string ToString()
        {
            return Text;
        }
    }
}
