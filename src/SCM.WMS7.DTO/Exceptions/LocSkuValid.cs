using System.Collections.Generic;
namespace SCM.WMS7.DTO.Exceptions
{
    public class LocSkuValid
    {
        public List<string> InvKeyLots { get; set; }
        public decimal? InvQty { get; set; }
        public bool IsGenerateVirualInv { get; set; }
        public List<string> KeyLots { get; set; }
    }
}
