namespace Common
{
    /// <summary>A combo box item: Id and Value are read back, Name is shown.</summary>
    public class KeyItem
    {
        public KeyItem(int id, string name, object value = null)
        {
            Id = id;
            Name = name;
            Value = value;
        }

        public int Id { get; }

        public string Name { get; }

        public object Value { get; }

        public override string ToString()
        {
            return Name;
        }
    }
}
