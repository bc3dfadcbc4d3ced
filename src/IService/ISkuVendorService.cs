/*
 * Declares the item-vendor contract: save, delete by id, import untyped rows, search, and validate
 * vendor links against production dates.
 */
using System;
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.IService
{
    public interface ISkuVendorService
    {
        /// <summary>
        /// The unit of work defaults to null, so a caller may pass its own scmwmsContext unit or
        /// omit it.
        /// </summary>
        void SaveSkuVendor(SkuVendorEditDTO skuVendorDTO, UnitOfWork<scmwmsContext> _unitofWork = null);
        List<SyncResult> DeleteSkuVendor(string id);
        List<object> SaveImportSkuVendor(List<object> objectList);
        List<sku_vendor> Search(SearchParameters seachParameters);
        bool IsVaild(List<sku_vendor> skuVendors, List<DateTime> productDates, bool isProhibit);
    }
}
