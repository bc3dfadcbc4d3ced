using FENLARIA.WMS7.Service.Outbound;
using AutoMapper;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.Ext;
using Quantum.FrameWorkCore.Tools;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.EnumConstant;
using SCM.WMS7.DTO.IService;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Local.IService;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.PackageCodeRule;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using System.Collections.Generic;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 交接业务类
    /// </summary>
    public interface IHandoverOrderService
    {
        #region 查询

        /// <summary>
        /// Handover order query.
        /// </summary>
        List<HandoverOrderQueryDTO> SearchHandoverOrder(SearchParameters seachParameters);

        HandoverOrderEditDTO GetHandoverOrderEditDTOById(string id);

        HandoverOrderQueryDTO GetHandoverOrderQueryDTOById(string id);

        List<HandoverOrderDetailQueryDTO> GetHandoverOrderDetailList(SearchParameters seachParameters);
        #endregion

        #region 创建订单

        /// <summary>
        /// 创建
        /// </summary>
        /// <param name="adto"></param>
        /// <returns></returns>
        string AddHandoverOrder(HandoverOrderEditDTO adto);
        #endregion

        /// <summary>
        /// 施放面单訂單，将面单回归到闲置池
        /// </summary>
        /// <param name="handoverIds"></param>
        /// <returns></returns>
        List<SyncResult> DeleteHandoverOrder(List<string> handoverIds);


        /// <summary>
        /// 施放面单訂單，将面单回归到闲置池
        /// </summary>
        /// <param name="handoverIds"></param>
        /// <returns></returns>
        List<SyncResult> CloseHandoverOrder(List<string> handoverIds);
       



        /// <summary>
        /// 发货
        /// </summary>
        /// <param name="orderIds"></param>
        /// <returns></returns>
        List<SyncResult> ShippingById(List<string> orderIds);


        /// <summary>
        /// Lists orders that can go into a handover, by carrier and order type, without creating
        /// one.
        /// </summary>
        HandoverListQueryDTO GetHandoverGenerateOrderList(List<string> carrierIds, List<string> ordertypes);



        /// <summary>
        /// Generates handover orders for the given carriers and order types.
        /// </summary>
        HandoverListQueryDTO GenerateHandoverOrderList(List<string> carrierIds, List<string> ordertypes);

       
        /// <summary>
        /// 扫描交接
        /// </summary>
        /// <returns></returns>
        SyncResult ExecuteScanHandover(string handoverId, string waybillNo,string caseNo, string handoverType);


        /// <summary>
        /// 查询交接单明细带分页
        /// </summary>
        /// <param name="seachParameters"></param>
        List<HandoverChecklistQueryDto> GetByPageHandoverOrderDetailList(SearchParameters seachParameters, string displayType,string HandoverId);


        /// <summary>
        /// 不交接返回面单池
        /// </summary>
        /// <param name="handoverId"></param>
        SyncResult DeleteHandoverDetail(string handoverId, string waybillNo);
        /// <summary>
        /// 交接
        /// </summary>
        /// <param name="handoverId"></param>
        SyncResult HandoverConfirm(string handoverId, string HandoverType);


#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 交接面单包裹
        /// </summary>
        /// <param name="handoverId"></param>
        /// <param name="handLabelId"></param>
        void BatchHandover(string handoverId, string handLabelId);
#endif

        /// <summary>
        /// 根据运单核交接单
        /// </summary>
        /// <param name="waybillNo"></param>
        void DeleteHandoverByWaybillNo(string waybillNo);


        /// <summary>
        /// Options that steer the handover operations that follow.
        /// </summary>
        void SetHandoverOptions(HandoverOptions handoverOptions);


        /// <summary>
        /// 多个面单批量交接
        /// </summary>
        /// <param name="handlabelIdList"></param>
        void BatchHandoverNoOrder(List<string> handlabelIdList);
    }
}
