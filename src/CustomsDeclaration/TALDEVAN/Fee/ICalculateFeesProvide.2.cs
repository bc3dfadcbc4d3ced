/*
 * Declares a fees provider whose only member accepts a list of uom ids.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.CustomsDeclaration.TALDEVAN.Fee
{
    public interface ICalculateFeesProvide
    {
        void SetUomIdList(List<string> uomIdList);
    }
}
