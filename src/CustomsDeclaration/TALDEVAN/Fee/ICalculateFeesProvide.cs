/*
 * Accepts a list of unit of measure ids.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.CustomsDeclaration.TALDEVAN.Fee
{
    public interface ICalculateFeesProvide
    {
        void SetUomIdList(List<string> uomIdList);
    }
}
