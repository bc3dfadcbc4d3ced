using System.Collections.Generic;
using AutoMapper;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.Ext;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.EnumConstant;
using SCM.WMS7.DTO.IService;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Work.Edit;
using SCM.WMS7.Local.IService;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.PackageCodeRule;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.CartonNoProcessor;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.UI.IService;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// Hand-label (waybill) order operations. State such as Order and PackDetail is loaded by Init
    /// and shaped by SetOptions.
    /// </summary>
    public interface IHandLabelOrderService
    {
        #region 查询

        public handlabel_order Order { get; }

        public bool IsCartonNo { get; }
        public shipping_packing_detail PackDetail { get; }

        List<HandLabelOrderQueryDTO> SearchHandLabelOrder(SearchParameters seachParameters);

        HandLabelOrderEditDTO GetHandLabelOrderEditDTOById(string id);


        List<HandLabelOrderDetailQueryDTO> GetHandLabelOrderDetailList(SearchParameters seachParameters);

        HandLabelOrderQueryDTO GetHandLabelOrderQueryDTOById(string id);
        #endregion

        void SetPackingRequest(PackageCodeTrayRequest request);

        #region 创建 PackingList

        string AddHandLabelOrder(HandLabelOrderEditDTO adto);


        string Create(string handLabelOrderId, PackageCodeTrayRequest request);

        #endregion

        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="handoverIds"></param>
        /// <returns></returns>
        List<SyncResult> DeleteHandLabelOrder(List<string> handoverIds);


        /// <summary>
        /// 施放面单訂單，将面单回归到闲置池
        /// </summary>
        /// <param name="handoverIds"></param>
        /// <returns></returns>
        List<SyncResult> CloseHandlabelOrder(List<string> handoverIds);

#if CANNOT_COMPILE // nobody implements or calls it
        List<SyncResult> UpdatePrintHandLabels(List<string> orderIds);
#endif

        void PackageCodeTray(PackageCodeTrayRequest requestDto);
        void DeleteCodeTrayPackages(List<string> cartonNos);
        void CodeTrayComplete(string handLabelId);


        /// <summary>
        /// 初始化面单
        /// </summary>
        /// <param name="handLabelOrderId"></param>
        void Init(string handLabelOrderId);
        void CheckExist();
        /// <summary>
        /// Checks the current order's status against the allowed status values passed in.
        /// </summary>
        void CheckStatus(params int[] status);

        /// <summary>
        /// When lineIds is null, the details are not limited to particular lines.
        /// </summary>
        List<handlabel_order_detail> GetHandLabelDetailList(string id, List<decimal> lineIds = null);
        void HandoverComplete(string handLabelId);

        /// <summary>
        /// 查询运单是否都可交接
        /// </summary>
        /// <param name="handLabelId"></param>
        CheckHandLabelResultDto CheckHandLabelCanHandover(string handLabelId);

        /// <summary>
        /// 包裹解绑
        /// </summary>
        /// <param name="handLabelId"></param>
        /// <param name="waybillNoList"></param>
        void FreeBindPackage(string handLabelId, List<string> waybillNoList);
        /// <summary>
        /// Package info for one hand-label order, filtered by the query model.
        /// </summary>
        List<PackageInfo> SearchPackageInfo(string handLabelId, Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel queryModel);
    
        void SetOptions(HandLabelOrderOptions options);

        /// <summary>
        /// 称重过磅
        /// </summary>
        /// <param name="weight"></param>
        void Weight(decimal weight);

        /// <summary>
        /// 体积测量
        /// </summary>
        /// <param name="weighingVolumeDTO"></param>
        void Volume(WeighingVolumeDTO weighingVolumeDTO);


        /// <summary>
        /// 体积
        /// </summary>
        /// <returns></returns>
        List<shipping_packing_detail> GetShippingPackingDetails();
    }
}
