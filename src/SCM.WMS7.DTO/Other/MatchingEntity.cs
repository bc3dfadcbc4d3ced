namespace SCM.WMS7.DTO.Other
{
    /// <summary>
    /// An item with its quantity, for picking a combination of items whose quantities add up to
    /// a target. Each entity gets its own GUID so the same item is never taken twice.
    /// </summary>
    public class MatchingEntity<T>
    {
        public MatchingEntity()
        {
            GUID = global::System.Guid.NewGuid().ToString();
        }

        public MatchingEntity(T data, decimal qty) : this()
        {
            DATA = data;
            QTY = qty;
        }

        public string GUID { get; set; }
        public decimal QTY { get; set; }
        public T DATA { get; set; }
    }
}
