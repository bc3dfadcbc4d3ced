/*
 * Extension method that reads a shipping preallocate detail's area id from its SPDL_UDF1 field.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria.Extension
{
    public static class ShippingPreallocateDetailExtension
    {
        public static string GetAreaId(this shipping_preallocate_detail detail)
        {
            return detail.SPDL_UDF1;
        }
    }
}
