using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.DataStroage;
using SCM.WMS7.Service.Common.Processor;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Inbound
{
    /// <summary>
    /// 收货单处理
    /// </summary>
    public interface IReceiptProcessService : IHasInboundInfoService, IHasReceiptRelatedData, IHasWhService, IHasCloseProcessor
    {
        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="receiptId">收货单id</param>
        void Init(string receiptId);

        /// <summary>
        /// 收货单id
        /// </summary>
        string ReceiptId { get; }

        /// <summary>
        /// 收单新增
        /// </summary>
        /// <param name="editDTO">新增数据</param>
        void Create(ReceiptEditDTO editDTO);

        /// <summary>
        /// 收单编辑
        /// </summary>
        /// <param name="editDTO">编辑数据</param>
        void Edit(ReceiptEditDTO editDTO);

        /// <summary>
        /// 收货单的整单删除
        /// </summary>
        void WholeDelete();

        /// <summary>
        /// 收单详情新增
        /// </summary>
        /// <param name="editDetailDTO">详情数据</param>
        void CreateDetail(List<ReceiptDetailEditDTO> editDetailDTO);

        /// <summary>
        /// 创建序列号详情
        /// </summary>
        /// <param name="serials">序列号详情</param>
        void CreateSerialDetail(List<ReceiptSerialDetailEditDTO> serials);

        /// <summary>
        /// 收货单详情删除
        /// </summary>
        /// <param name="lineId">详情线号</param>
        void DeleteDetail(decimal lineId);

        /// <summary>
        /// 收货详情关闭
        /// </summary>
        /// <param name="lineIds">详情线号集合</param>
        void CloseDetail(List<decimal> lineIds = null);

        /// <summary>
        /// 整单关闭
        /// </summary>
        /// <param name="closeReason"></param>
        void Close(string closeReason = null, string remark = null);

        /// <summary>
        /// 取消收货
        /// </summary>
        /// <param name="options">配置</param>
        void Cancel(ReceiptOptions options = null);

        /// <summary>
        /// 托盘化
        /// </summary>
        void Palletized();

        /// <summary>
        /// 取消托盘化
        /// </summary>
        void CancelPalletized();

        /// <summary>
        /// 收货
        /// </summary>
        void Receiving();

        /// <summary>
        /// 取消收货
        /// </summary>
        void CancelReceiving();

        /// <summary>
        /// 更新收货单状态
        /// </summary>
        void UpdateReceipt();

        /// <summary>
        /// 更新SO\RO的状态
        /// </summary>
        void UpdateOrder();

        /// <summary>
        /// 更新 SKU_Loc 的 CountNeeded、CountDate
        /// </summary>
        void UpdateSkuCount();

        /// <summary>
        /// 推送消息
        /// </summary>
        void SendMessage();

        /// <summary>
        /// 处理完成操作
        /// </summary>
        Action CompleteFunc { get; }

        /// <summary>
        /// 设置处理数据
        /// </summary>
        /// <param name="details"></param>
        void SetProcessData(List<receipt_detail> details);

        /// <summary>
        /// 调用取消AMS预约接口
        /// </summary>
        void SendCancelAMSAppointment();

        /// <summary>
		/// 是否暂存接口调用 订单是否提交并更改订单状态为草稿状态 默认是订单提交
		/// </summary>
		void SetUpdateStatusNotCommit();

        /// <summary>
        /// 设置操作不检验是否在途
        /// </summary>
        void SetIsNotCheckIsIntransit();

        /// <summary>
        /// 附加收货单详情
        /// </summary>
        /// <param name="details"></param>
        /// <param name="operation"></param>
        void AttachReceiptDetails(List<ReceiptDetailEditDTO> details, string operation, bool IsCheckStatus = true, bool isMathStatus = false);

        /// <summary>
        /// 收货单到达
        /// </summary>
        void Arrival(Common.Cache.CacheReceiptRelatedData relatedData);

        /// <summary>
        /// 操作托盘化
        /// </summary>
        void Palletized(Common.Cache.CacheReceiptRelatedData relatedData);

        /// <summary>
        /// 收货操作
        /// </summary>
        void Receiving(Common.Cache.CacheReceiptRelatedData relatedData);

        /// <summary>
        /// 创建上架任务
        /// </summary>
        void CreatePutawayTask(Common.Cache.CacheReceiptRelatedData relatedData);

        /// <summary>
        /// 上架确认
        /// </summary>
        void PutawayConfirm(Common.Cache.CacheReceiptRelatedData relatedData);

        /// <summary>
        /// 修复收货数量
        /// </summary>
        void Repair();

        /// <summary>
        /// 收货单详情lot
        /// </summary>
        List<receipt_detail_lot> DetailLots { get; }

        /// <summary>
        /// 收货单详情UDF
        /// </summary>
        List<receipt_detail_udf> DetailUdfs { get; }

        /// <summary>
        /// Receipt detail rows held for the current receipt.
        /// </summary>
        List<receipt_detail> Details { get; }

        /// <summary>
        /// 设置UDF数据
        /// </summary>
        void UpdateUdf(UDFSettingDTO udfDTO);

        /// <summary>
        /// 设置阈值选项
        /// </summary>
        /// <param name="options"></param>
        void SetReceiptOptions(ReceiptOptions options);

        /// <summary>
        /// 设置相关数据
        /// </summary>
        /// <param name="relatedData"></param>
        void SetRelatedData(ReceiptRelatedData relatedData);

        /// <summary>
        /// 预处理和处理阶段需要处理的详情
        /// </summary>
        List<receipt_detail> ProcessDetails { get; }
    }
}
