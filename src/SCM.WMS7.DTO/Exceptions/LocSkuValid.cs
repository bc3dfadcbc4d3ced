/*
 * Holds lists of key lots and inventory key lots with an inventory quantity and a flag; both
 * virtual lists stay null until assigned.
 */
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Exceptions
{
    public class LocSkuValid
    {
        public virtual List<string> InvKeyLots { get; set; }
        public decimal InvQty { get; set; }
        public bool IsGenerateVirualInv { get; set; }
        public virtual List<string> KeyLots { get; set; }
    }
}
