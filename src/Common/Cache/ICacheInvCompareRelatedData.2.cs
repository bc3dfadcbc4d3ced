/*
 * Declares parameterless reads of an ERP inventory comparison: its record, its setting, its field
 * settings and its ERP inventory rows.
 */
using System.Collections.Generic;
using SCM.WMS7.Model.Models;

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
