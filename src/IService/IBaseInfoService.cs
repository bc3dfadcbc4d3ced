/*
 * Declares the service contract that BaseInfoService implements. It covers review serial scanning,
 * shipping load and production pick queries, status text conversion, unit lookup, import saving
 * and serial barcode checks. The interface is partial, so members can be spread over several
 * declarations.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO.Edit;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 收货服务方法类
    /// </summary>
    public partial interface IBaseInfoService
    {
        /// <summary>
        /// 复核扫描序列号
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        public void CheckInvSerial(ShippingReviewApiEditDTO query);

        /// <summary>
        /// 根据查询条件查询拣货明细
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        public List<ShippingReviewApiEditDTO> GetShippingLoadData(ShippingReviewApiEditDTO query);

        /// <summary>
        /// 查询生产领料标签拣货对应信息
        /// </summary>
        public List<ProductionPickApiQueryDTO> GetProductionPickData(ProductionPickApiQueryDTO query, PageInfo page);

        /// <summary>
        /// 取状态的显示文字: the display text of each status value, in the warehouse of whConfigDto.
        /// </summary>
        public List<SCM.Contract.Common.ConvertValueItem> GetConvertValueStatusText(List<SCM.Contract.Common.ConvertValueItem> properties, SCM.RoleManage.DTO.WHConfigQueryDTO whConfigDto);

        void UsingWhUomId(List<SCM.WMS7.DTO.Api.PackDetailPrimaryInfo> infos);

        List<object> SaveImport(string id, string operation, List<object> objectList);

        /// <summary>
        /// Takes an owner and SKU together with the scanned barcode and returns a single
        /// SerialNOQueryDTO.
        /// </summary>
        SerialNOQueryDTO GetSerialByBarcode(string ownerId, string skuId, string barcode);

        /// <summary>
        /// checktype defaults to "RF" when the caller omits it. The caller's work context is passed
        /// in explicitly as _unity.
        /// </summary>
        string checkedReceiptType(string ownerId, string skuId, List<string> serialList, SerialRuleEditDTO serialrule, string receipttype, string skuProperty, string orderId, Quantum.Framework.IWmsWorkContext _unity, string checktype = "RF");
    }
}
