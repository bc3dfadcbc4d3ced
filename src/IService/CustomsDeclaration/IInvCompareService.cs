using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService.CustomsDeclaration
{
    /// <summary>
    /// Compares counted stock with recorded SKU stock. ApplyInvComPare freezes the SKUs of an
    /// existing count before summarising it.
    /// </summary>
    public interface IInvCompareService
    {
        /// <summary>
        /// 查询Sku库存汇总单
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        List<invcompare> Search(SearchParameters search);
        /// <summary>
        /// 获取库存差异明细
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<invcomparedetail> SearchDetail(SearchParameters searchParameters);
        /// <summary>
        /// 已经产生的盘点单冻结Sku库存，并进行盘点汇总
        /// </summary>
        /// <param name="invCountID"></param>
        void ApplyInvComPare(string invCountID, string userID);
    }
}
