namespace TORBETOR.Controls.Behaviors
{
    /// <summary>
    /// An item of the bound collection with its place in it.
    /// </summary>
    internal class OrderedObject
    {
        public int Position { get; set; }

        public object Value { get; set; }
    }
}
