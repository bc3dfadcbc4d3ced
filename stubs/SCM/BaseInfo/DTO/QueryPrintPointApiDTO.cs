// Stand-in for another system of the suite (SCM.BaseInfo.DTO), which can't be had: declared from its uses in src/.
namespace SCM.BaseInfo.DTO
{
    public class QueryPrintPointApiDTO
    {
        public string TT_ID { get; set; }
        public string WH_GID { get; set; }
    }
}
