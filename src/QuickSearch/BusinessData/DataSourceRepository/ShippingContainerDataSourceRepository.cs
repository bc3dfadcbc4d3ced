/*
 * Quick search over shipping containers, keyed only on SHIPPING_CONTAINER_ID. No external ID
 * column is named and IsAuthorizeOwner is overridden to false. Each DTO gets the container ID, a
 * type from GetSysCodeName under ContainersType, and a status from GetSysCodeName under
 * ShippingContainerStatus.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Api.QuickSearch;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.QuickSearch.BusinessData.DataSourceRepository
{
    public class ShippingContainerDataSourceRepository : DataSourceRepositoryBase
    {
        public ShippingContainerDataSourceRepository(Quantum.Framework.IWmsWorkContext unity) : base(unity)
        {
        }

        protected override string OrderIdField => "SHIPPING_CONTAINER_ID";

        /// <summary>
        /// Returns null because no external ID column is named; Search likewise leaves the DTO's
        /// ExternalId unset.
        /// </summary>
        protected override string ExternalIdField => null!;

        protected override bool IsAuthorizeOwner => false;

        public override List<QuickSearchBusinessDataDTO> Search()
        {
            // After ToList loads at most 10 containers, each row's SHIPPING_CONTAINER_TYPE is
            // passed directly and STATUS is converted with ToString before its lookup.
            return repo.GetQueryableByQuery<shipping_container>().Where(SqlWhere).Take(PageSize).ToList()
                .Select(x =>
                {
                    return new QuickSearchBusinessDataDTO
                    {
                        OrderId = x.SHIPPING_CONTAINER_ID,
                        Type = GetSysCodeName("ContainersType", x.SHIPPING_CONTAINER_TYPE),
                        Status = GetSysCodeName("ShippingContainerStatus", x.STATUS.ToString()),
                    };
                }).ToList();
        }
    }
}
