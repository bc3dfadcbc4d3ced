using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.SonyApiDTO;
using SCM.WMS7.DTO.Customization.SonySIH;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// SonySIH业务接口
    /// </summary>
    public interface ISonySIHService
    {

        #region 收货上架

        /// <summary>
        /// 扫描条码查询收货明细
        /// </summary>
        /// <param name="externalReceiptId"></param>
        /// <param name="skuId"></param>
        /// <returns></returns>
        ReceiptDetailReceiveDto SearchReceiptDetail(string externalReceiptId, string skuId);
        /// <summary>
        /// 收货+上架批量
        /// </summary>
        /// <returns></returns>
        void SerialReceiving(ReceiptSerialReceivingDto serialReceivingDto);
        /// <summary>
        /// 扫描serial收货+上架
        /// </summary>
        /// <returns></returns>
        void ScanSerialAndReceiving(ReceiptSerialReceivingDto serialReceivingDto);

        /// <summary>
        /// Takes the same request type as SerialReceiving and ScanSerialAndReceiving but returns
        /// nothing, so callers get no result object back.
        /// </summary>
        void ForceReceiving(ReceiptSerialReceivingDto serialReceivingDto);

        /// <summary>
        /// 是否显示验证码 收货
        /// </summary>
        /// <param name="receiptSerialReceivingDto"></param>
        /// <returns></returns>
        string IsShowVerificationCodeReceiving(ReceiptSerialReceivingDto receiptSerialReceivingDto);

        /// <summary>
        /// Saves the receipt header from a serial-receiving request and returns it as a
        /// ReceiptEditDTO.
        /// </summary>
        ReceiptEditDTO SaveReceipt(ReceiptSerialReceivingDto receiptSerialReceivingDto);

        /// <summary>
        /// Returns the same detail type that SearchReceiptDetail returns for a scanned barcode.
        /// </summary>
        ReceiptDetailReceiveDto SaveReceiptDetail(ReceiptSerialReceivingDto receiptSerialReceivingDto);
        #endregion

        #region 出货复核

        /// <summary>
        /// 出货—扫描单号flag为0的
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        List<SonySIHShippingDataQuery> GetShippingDatas(SonySIHShippingDataQuery data);

        /// <summary>
        /// isManSearch defaults to false, so callers that pass only the query get the non-manual
        /// search; it takes and returns the same type as GetShippingDatas.
        /// </summary>
        List<SonySIHShippingDataQuery> GetShippingDataDetails(SonySIHShippingDataQuery data, bool isManSearch = false);
        /// <summary>
        /// 逐序列号校验,第一次校验
        /// </summary>
        void ScanSerialAndShipping(SonySIHSerialShippingDTO data);
        /// <summary>
        /// flag=1的回传
        /// </summary>
        /// <returns></returns>
        List<SyncResult> ShippingExec(SearchParameters search, int count);

        /// <summary>
        /// 出货完成flag 1->2
        /// </summary>
        /// <returns></returns>
        List<SyncResult> ShippingAfterFlag(List<string> orderIds);

        /// <summary>
        /// 检查出货单是否已经出货完成
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        string CheckIsShippingFinish(SonySIHSerialShippingDTO data);

        /// <summary>
        /// 是否显示验证码 出货
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        string IsShowVerificationCodeByShipping(SonySIHSerialShippingDTO data);

        /// <summary>
        /// 出货取消
        /// </summary>
        void CancelShipping(SonySIHSerialShippingDTO data);
        /// <summary>
        /// 出货新增明细
        /// </summary>
        /// <param name="data"></param>
        void AddOrderDetail(SonySIHSerialShippingDTO data);


        #endregion

        /// <summary>
        /// 出货页面的订单数量修改
        /// </summary>
        /// <param name="data"></param>
        void EditOrderQty(SonySIHEditOrderQtyDTO data);

        #region 出货，收货单保存和出货收货过账

        /// <summary>
        /// 批量保存收货记录（收货主单和收货明细）
        /// </summary>
        /// <param name="datas"></param>
        /// <returns></returns>
        List<SyncResult> BatchSaveReceipts(List<ReceiptEditDTO> datas, bool isCompleteCover = false);

        /// <summary>
        /// 批量保存出货单及明细
        /// </summary>
        /// <param name="datas"></param>
        /// <param name="isCompleteCover"></param>
        /// <returns></returns>
        List<SyncResult> BatchSaveShippingOrders(List<ShippingOrderEditDTO> datas, bool isCompleteCover = false);

        /// <summary>
        /// 手动过账收货单和出货单
        /// </summary>
        /// <param name="receiptIds"></param>
        void BatchManualPosting(List<string> receiptIds);
        #endregion

        #region 出入库结果查询
        /// <summary>
        /// 获取出入库结果
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        List<VReceiptListQueryDTO> GetSoResultList(SearchParameters search);
        /// <summary>
        /// 出入库缓存金额晚上11点钟执行
        /// </summary>
        /// <returns></returns>
        List<SyncResult> BatchRes();
        #endregion

        /// <summary>
        /// Despite the name, this returns the finished list directly rather than a Task, so there
        /// is nothing to await.
        /// </summary>
        List<ReceiptDetailQueryDTO> SearchReceiptDetailAsync(SearchParameters search);
    }
}
