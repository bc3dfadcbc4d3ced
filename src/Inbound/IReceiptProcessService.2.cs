/*
 * Receipt workflow contract tied to one receipt by Init. Most later calls, such as Receiving() and
 * Close(), take no receipt id. It covers create and edit, detail changes, close and cancel,
 * palletizing, receiving and their cancels, status and count updates, and a set of stage calls
 * over a CacheReceiptRelatedData. Details, lots, UDFs and processed details are exposed as lists.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.DataStroage;
using SCM.WMS7.Service.Common.Processor;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Inbound
{
    /// <summary>
    /// 收货过程服务
    /// </summary>
    public interface IReceiptProcessService : IHasInboundInfoService
        , IHasReceiptRelatedData
        , IHasWhService
        , IHasCloseProcessor
    {
        void Init(string receiptId);

        string ReceiptId { get; }

        void Create(ReceiptEditDTO editDTO);

        void Edit(ReceiptEditDTO editDTO);

        void WholeDelete();

        void CreateDetail(List<ReceiptDetailEditDTO> editDetailDTO);

        /// <summary>
        /// 框架的SaveAfter
        /// </summary>
        void CreateSerialDetail(List<ReceiptSerialDetailEditDTO> serials);

        void DeleteDetail(decimal lineId);

        /// <summary>
        /// lineIds defaults to null, so callers may omit it.
        /// </summary>
        void CloseDetail(List<decimal> lineIds = null);

        /// <summary>
        /// Both the close reason and the remark are optional and default to null.
        /// </summary>
        void Close(string closeReason = null, string remark = null);

        /// <summary>
        /// options defaults to null.
        /// </summary>
        void Cancel(ReceiptOptions options = null);

        void Palletized();

        void CancelPalletized();

        void Receiving();

        void CancelReceiving();

        void UpdateReceipt();

        void UpdateOrder();

        void UpdateSkuCount();

        void SendMessage();

        /// <summary>
        /// Exposed as an Action, so callers receive a delegate to invoke rather than calling a
        /// method.
        /// </summary>
        Action CompleteFunc { get; }

        void SetProcessData(List<receipt_detail> details);

        void SendCancelAMSAppointment();

        void SetUpdateStatusNotCommit();

        void SetIsNotCheckIsIntransit();

        /// <summary>
        /// The operation comes as a string; IsCheckStatus defaults to true and isMathStatus to
        /// false.
        /// </summary>
        void AttachReceiptDetails(List<ReceiptDetailEditDTO> details, string operation, bool IsCheckStatus = true, bool isMathStatus = false);

        /// <summary>
        /// Arrival, Palletized, Receiving, CreatePutawayTask and PutawayConfirm each take the same
        /// CacheReceiptRelatedData, so one loaded object can be passed through every stage.
        /// </summary>
        void Arrival(CacheReceiptRelatedData relatedData);

        void Palletized(CacheReceiptRelatedData relatedData);

        void Receiving(CacheReceiptRelatedData relatedData);

        void CreatePutawayTask(CacheReceiptRelatedData relatedData);

        void PutawayConfirm(CacheReceiptRelatedData relatedData);

        void Repair();

        List<receipt_detail_lot> DetailLots { get; }

        List<receipt_detail_udf> DetailUdfs { get; }

        List<receipt_detail> Details { get; }

        void UpdateUdf(UDFSettingDTO udfDTO);

        void SetReceiptOptions(ReceiptOptions options);

        /// <summary>
        /// Related data can also be set directly as a ReceiptRelatedData rather than the cached
        /// form.
        /// </summary>
        void SetRelatedData(ReceiptRelatedData relatedData);

        List<receipt_detail> ProcessDetails { get; }
    }
}
