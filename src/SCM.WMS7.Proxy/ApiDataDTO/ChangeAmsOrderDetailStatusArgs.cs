/*
 * Holds status-change arguments for the rows in Ids: the dock id and name, the int Status, a
 * Revocation flag, and ChangedDate kept as text.
 */
namespace SCM.WMS7.Proxy.ApiDataDTO
{
    public class ChangeAmsOrderDetailStatusArgs
    {
        public string DockId { get; set; }
        public string DockName { get; set; }
        public int Status { get; set; }
        public bool Revocation { get; set; }
        public string ChangedDate { get; set; }
        public string[] Ids { get; set; }
    }
}
