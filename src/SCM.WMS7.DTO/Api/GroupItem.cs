namespace SCM.WMS7.DTO.Api
{
    /// <summary>
    /// Wraps a value (for example a list) in an object, so it serializes as {"Item": ...}
    /// instead of a bare JSON array.
    /// </summary>
    public class GroupItem<T>
    {
        public GroupItem()
        {
        }

        public GroupItem(T item)
        {
            Item = item;
        }

        public T Item { get; set; }
    }
}
