/*
 * Service contract for hand label orders. It covers searching them and loading them as query or
 * edit DTOs, adding, deleting, closing and print-marking them, packing cartons onto trays, and
 * checking and completing handover. Some members take an order ID directly. Others take no order
 * ID, such as CheckExist, CheckStatus, Weight, Volume and GetShippingPackingDetails, and these sit
 * beside Init(handLabelOrderId) and the read-only Order, IsCartonNo and PackDetail properties.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Outbound;
using System.Collections.Generic;

namespace SCM.WMS7.Service
{
    public interface IHandLabelOrderService
    {
        List<DTO.Query.HandLabelOrderQueryDTO> SearchHandLabelOrder(SearchParameters seachParameters);

        DTO.Edit.HandLabelOrderEditDTO GetHandLabelOrderEditDTOById(string id);
        List<DTO.Query.HandLabelOrderDetailQueryDTO> GetHandLabelOrderDetailList(SearchParameters seachParameters);

        DTO.Query.HandLabelOrderQueryDTO GetHandLabelOrderQueryDTOById(string id);
        handlabel_order Order { get; }
        bool IsCartonNo { get;}
        shipping_packing_detail PackDetail { get; }
        void SetPackingRequest(DTO.Query.PackageCodeTrayRequest request);
        string AddHandLabelOrder(DTO.Edit.HandLabelOrderEditDTO adto);
        /// <summary>
        /// Takes the order ID and the PackageCodeTrayRequest together, whereas Init and
        /// SetPackingRequest each take one of them on their own.
        /// </summary>
        string Create(string handLabelOrderId, DTO.Query.PackageCodeTrayRequest request);
        /// <summary>
        /// 删除隔口单
        /// </summary>
        /// <param name="handoverIds"></param>
        /// <returns></returns>
        List<SyncResult> DeleteHandLabelOrder(List<string> handoverIds);

        List<SyncResult> CloseHandlabelOrder(List<string> handoverIds);
        List<SyncResult> UpdatePrintHandLabels(List<string> orderIds);
        void PackageCodeTray(DTO.Query.PackageCodeTrayRequest requestDto);

        void DeleteCodeTrayPackages(List<string> cartonNos);

        void CodeTrayComplete(string handLabelId);

        void Init(string handLabelOrderId);

        void CheckExist();

        /// <summary>
        /// Because of params, callers may pass any number of int status codes, including none, or
        /// an existing int array.
        /// </summary>
        void CheckStatus(params int[] status);

        /// <summary>
        /// lineIds defaults to null, so callers can pass only the order ID.
        /// </summary>
        List<handlabel_order_detail> GetHandLabelDetailList(string id, List<decimal> lineIds = null);

        void HandoverComplete(string handLabelId);

        DTO.Edit.CheckHandLabelResultDto CheckHandLabelCanHandover(string handLabelId);

        void FreeBindPackage(string handLabelId, List<string> waybillNoList);

        List<DTO.Edit.PackageInfo> SearchPackageInfo(string handLabelId, Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel queryModel);

        void SetOptions(HandLabelOrderOptions options);

        void Weight(decimal weight);

        void Volume(WeighingVolumeDTO weighingVolumeDTO);

        List<shipping_packing_detail> GetShippingPackingDetails();
    }
}
