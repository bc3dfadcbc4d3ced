using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 商品与供应商的关联关系
    /// </summary>
    public interface ISkuVendorService
    {
        /// <summary>
        /// 保存一条商品与供应商关联信息
        /// 暂定此方法不做提交操作！
        /// </summary>
        /// <param name="skuVendorDTO"></param>
        /// <param name="_unitofWork"></param>
        void SaveSkuVendor(SkuVendorEditDTO skuVendorDTO, UnitOfWork<scmwmsContext> _unitofWork = null);

        /// <summary>
        /// 删除一条商品与供应商的关联信息
        /// </summary>
        /// <param name="id"></param>
        List<SyncResult> DeleteSkuVendor(string id);

        /// <summary>
        /// 导入SkuVendor
        /// </summary>
        /// <param name="objectList"></param>
        /// <returns></returns>
        List<object> SaveImportSkuVendor(List<object> objectList);

        /// <summary>
        /// sku_vendor作为条件查询列表
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<sku_vendor> Search(SearchParameters seachParameters);

        /// <summary>
        /// 商品供应商是否有效
        /// </summary>
        /// <param name="skuVendors"></param>
        /// <param name="productDates"></param>
        /// <param name="isProhibit"></param>
        /// <returns></returns>
        bool IsVaild(List<sku_vendor> skuVendors, List<DateTime> productDates, bool isProhibit);
    }
}
