// Stand-in for another system of the suite (SCM.Text), which can't be had: a key and the name shown for it
// (such as an area id and its name), handed back to the client.
namespace SCM.Text
{
    public class NameRef<T1, T2>
    {
        public NameRef(T1 key, T2 name)
        {
            Key = key;
            Name = name;
        }

        public T1 Key { get; set; }

        public T2 Name { get; set; }
    }
}
