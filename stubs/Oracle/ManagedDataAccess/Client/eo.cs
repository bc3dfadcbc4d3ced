// A name/value pair that WMSCrudRepository.SqlFormat builds for each SQL parameter (eo<string, object>). It is
// not part of Oracle's ODP.NET: the files import no other namespace that could hold it, so it stays in this
// one until its owner library is known.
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
