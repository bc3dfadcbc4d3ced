/*
 * Holds a GUID with an adjustment quantity and a difference quantity, both 0 unless set.
 */
namespace SCM.WMS7.DTO.Search.InvMoveAdj
{
    public class InvQtyEntity
    {
        public decimal AdjQty { get; set; }
        public decimal DiffQty { get; set; }
        public string GUID { get; set; }
    }
}
