/*
 * Supplies vendors to quick search: it names VENDOR_ID and VENDOR_NAME as the code and name fields
 * for the base class, and returns matching vendors as code-name pairs.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Api.QuickSearch;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.QuickSearch.BasicData.DataSourceRepository
{
    public class VendorDataSourceRepository : DataSourceRepositoryBase
    {
        public VendorDataSourceRepository(Quantum.Framework.IWmsWorkContext unity) : base(unity)
        {
        }

        protected override string CodeField
        {
            get
            {
                // nameof keeps the field name in step if the property is renamed.
                return nameof(vendor.VENDOR_ID);
            }
        }
        
        protected override string NameField
        {
            get
            {
                return nameof(vendor.VENDOR_NAME);
            }
        }

        public override List<QuickSearchBasicDataDTO> Search()
        {
            // Where and Take run in the database query before ToList; the DTO projection runs in
            // memory on at most PageSize rows.
            return repo.GetQueryableByQuery<vendor>().Where(SqlWhere).Take(PageSize).ToList().Select(x =>new QuickSearchBasicDataDTO
            {
                Code = x.VENDOR_ID, Name = x.VENDOR_NAME 
            }).ToList();
        }
    }
}
