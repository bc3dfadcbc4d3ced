/*
 * A data holder that groups an owner, a SKU, a location, case ids, an LPN, a layer and two integer
 * quantities; it has no logic.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.CustomsDeclaration.Dalvavex
{
    public class LpnDetailLayer
    {
        public string OwnerId { get; set; }

        public string SkuId { get; set; }

        public string Loc { get; set; }

        public List<string> CaseIds { get; set; }

        public string LpnId { get; set; }

        public string Layer { get; set; }

        public int Qty { get; set; }

        public int OrgQty { get; set; }
    }
}
