// Stand-in for an outside helper of unknown library: the name/value pair that WMSCrudRepository.SqlFormat builds
// for each SQL parameter (eo<string, object>). It is not part of Oracle's ODP.NET (it may be the
// maker's framework's); it stays in the namespace the types pass gave it, which that file imports.
namespace Oracle.ManagedDataAccess.Client
{
    public class eo<T1, T2>
    {
        public eo(T1 name, T2 val)
        {
            this.name = name;
            this.val = val;
        }

        public T1 name { get; set; }
        public T2 val { get; set; }
    }
}
