// Stand-in for the outside library Oracle.ManagedDataAccess.Client, which no registry serves: declared from its uses in src/.
namespace Oracle.ManagedDataAccess.Client
{
    public class OracleParameter
    {
    }
}
