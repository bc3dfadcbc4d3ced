/*
 * Read-only accessors for an inventory comparison, its set, its field sets and its ERP inventory
 * rows; this interface declares no Register member.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Cache
{
    public interface ICacheInvCompareRelatedData
    {
        erp_inv_compare GetInvCompare();

        erp_inv_compare_set GetCompareSet();

        List<erp_inv_compare_field_set> GetCompareFieldSets();
        List<erp_inv_compare_erp_inv> GetERPInvs();
    }
}
