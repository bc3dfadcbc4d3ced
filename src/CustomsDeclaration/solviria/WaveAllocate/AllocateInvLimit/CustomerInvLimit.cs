/*
 * Defines customer-side inventory limits and a composite that runs them together. The QYFH limit
 * keeps only orders whose customer matches the stock location's mark. The production-date limit
 * drops orders whose shipping order's validity days reject the stock's production date. Both
 * limits read the stock location through the shared location cache after registering inv.LOC.
 */
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.BuiltInSetting;
using SCM.WMS7.Service.Outbound.Wave;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.AllocateInvLimit
{
    public class CustomerInvLimit : CompositeAllocateInvLimit
    {
        public CustomerInvLimit(CustomerQYFHInvLimit qYFHInvLimit, CustomerProductDateRangeInvLimit productDateRangeInvLimit)
        {
            this.Add(qYFHInvLimit);
            this.Add(productDateRangeInvLimit);
        }
    }

    public class CustomerProductDateRangeInvLimit : IAllocateInvLimit
    {
        private CacheLocationData locationData;
        private CacheParterData parterData;
        private CacheOwnerInfo cacheOwnerInfo;
        private SettingProvider setting;

        public CustomerProductDateRangeInvLimit(CacheLocationData locationData, CacheParterData parterData, CacheOwnerInfo cacheOwnerInfo, SettingProvider setting)
        {
            this.locationData = locationData;
            this.parterData = parterData;
            this.cacheOwnerInfo = cacheOwnerInfo;
            this.setting = setting;
        }


        public List<WaveOrderDistributeInfo> GetLimitDatas(string skuId, WMS7.Model.Models.vinventory inv, List<WaveOrderDistributeInfo> data)
        {
            // Stock with LOT_ATTR04 set skips the date limit and keeps every order.
            if (!string.IsNullOrEmpty(inv.LOT_ATTR04))
                return data;

            // The SKU owner is used when set, otherwise the stock owner. SKUs for which
            // IsSalePromptionSku is true are returned unfiltered.
            if (setting.IsSalePromptionSku((string.IsNullOrWhiteSpace(inv.SKU_OWNER_ID) ? inv.OWNER_ID : inv.SKU_OWNER_ID), skuId))
                return data;

            locationData.Register(inv.LOC);

            // Undated stock carries no production-date limit.
            if (!inv.PRODUCE_DATE.HasValue)
                return data;

            DateTime productDate = inv.PRODUCE_DATE.Value;
            // Each order is judged by the validity days of its first assignment's shipping order.
            // An order with no assignments passes a null id to GetProductDateValidDays.
            return data.Where(w => setting.IsProductDateValid(productDate, setting.GetProductDateValidDays(w.ORDER_ASSIGN_INFO_LIST.FirstOrDefault()?.SHIPPING_ORDER_ID))).ToList();
        }
    }


    public class CustomerQYFHInvLimit : IAllocateInvLimit
    {
        private CacheLocationData locationData;
        private CacheParterData parterData;

        public CustomerQYFHInvLimit(CacheLocationData locationData, CacheParterData parterData)
        {
            this.locationData = locationData;
            this.parterData = parterData;
        }

        public List<WaveOrderDistributeInfo> GetLimitDatas(string skuId, WMS7.Model.Models.vinventory inv, List<WaveOrderDistributeInfo> data)
        {
            locationData.Register(inv.LOC);
            // GetLocation is read after Register(inv.LOC), so it reflects this stock's location.
            // Locations whose usage is not QYFH leave the list unchanged.
            if (locationData.GetLocation().LOC_USAGE_SC != "QYFH")
                return data;

            // A QYFH location with an empty LOCATION_UDF1 admits no order at all.
            if (string.IsNullOrEmpty(locationData.GetLocation().LOCATION_UDF1))
                return new List<WaveOrderDistributeInfo>();


            // For example, LOCATION_UDF1 "A" keeps only orders whose customer has CUSTOMER_UDF4
            // "A".
            return data.Where(n => parterData.GetCustomer(n.CUSTOMER_ID).CUSTOMER_UDF4 == locationData.GetLocation().LOCATION_UDF1).ToList();
        }
    }
}
