/*
 * Holds one key and one value, fixed at construction and exposed read-only; nothing ties pairs
 * together, so several may share a key.
 */
namespace SCM.WMS7.Service.Common
{
    public class RepeatKeyValuePair<TKey, TValue>
    {
        private readonly TKey key;
        private readonly TValue value;

        public RepeatKeyValuePair(TKey key, TValue value)
        {
            this.key = key;
            this.value = value;
        }

        public TKey Key
        {
            get { return key; }
        }

        public TValue Value
        {
            get { return value; }
        }
    }
}
