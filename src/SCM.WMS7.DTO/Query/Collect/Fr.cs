using System.Collections.Generic;

namespace SCM.WMS7.DTO.Query.Collect
{
    /// <summary>
    /// A two-part key (for example receipt id and line id) with value equality, for lookups,
    /// Contains and GroupBy.
    /// </summary>
    public class Fr<T1, T2>
    {
        public Fr()
        {
        }

        public Fr(T1 first, T2 second)
        {
            First = first;
            Second = second;
        }

        public T1 First { get; set; }

        public T2 Second { get; set; }

        public override bool Equals(object obj)
        {
            return obj is Fr<T1, T2> other
                && EqualityComparer<T1>.Default.Equals(First, other.First)
                && EqualityComparer<T2>.Default.Equals(Second, other.Second);
        }

        public override int GetHashCode() => global::System.HashCode.Combine(First, Second);

        public override string ToString() => $"{First}|{Second}";
    }
}
