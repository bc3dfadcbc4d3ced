using System;

namespace SCM.WMS7.DTO.Api
{
    /// <summary>
    /// The key of one inventory record (location, lot, LPN, case). Two keys with the same fields
    /// are equal, so the key can index dictionaries of quantities per inventory record.
    /// </summary>
    public class InvKey : IEquatable<InvKey>
    {
        public string CASE_ID { get; set; }
        public string KEY_LOT { get; set; }
        public string LOC { get; set; }
        public string LOT { get; set; }
        public string LPN_ID { get; set; }

        public bool Equals(InvKey other)
        {
            if (other is null) return false;
            if (ReferenceEquals(this, other)) return true;
            return string.Equals(LOC, other.LOC, StringComparison.Ordinal)
                && string.Equals(LOT, other.LOT, StringComparison.Ordinal)
                && string.Equals(LPN_ID, other.LPN_ID, StringComparison.Ordinal)
                && string.Equals(CASE_ID, other.CASE_ID, StringComparison.Ordinal)
                && string.Equals(KEY_LOT, other.KEY_LOT, StringComparison.Ordinal);
        }

        public override bool Equals(object obj) => Equals(obj as InvKey);

        public override int GetHashCode() => HashCode.Combine(LOC, LOT, LPN_ID, CASE_ID, KEY_LOT);

        public override string ToString() => $"{LOC}|{LOT}|{LPN_ID}|{CASE_ID}";
    }
}
