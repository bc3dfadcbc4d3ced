using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Customization.LF;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Customer-specific service for sku QR labels, serial detaching and inventory write-offs.
    /// </summary>
    public interface ILFService
    {
        void SaveQR(List<sku_tc_qr> qrlists);
#if CANNOT_COMPILE // implemented by no class and called by nothing in the tree
        void MoveUpdateQr(string[] SkuList, string[] LocationList);
        void UpdateElectronicLabel(sku_tc_qr qrlist);
#endif

#if CANNOT_COMPILE // implemented by no class and called by nothing in the tree
        /// <summary>
        /// LF工厂按批次报废标签整单转储
        /// </summary>
        /// <param name="qrWhgid"></param>
        /// <param name="ownerId"></param>
        /// <param name="skuList"></param>
        /// <param name="externalLotList"></param>
        /// <param name="loc"></param>
        /// <param name="toLoc"></param>
        /// <param name="skuQrList"></param>
        /// <param name="scrapQty"></param>
        /// <param name="skuQrInsertList"></param>
        /// <param name="skuQrUpdateList"></param>
        /// <param name="unity"></param>
        void LPScrapLabelInvMoveByExternalLot(string qrWhgid, string ownerId, List<SkuQueryDTO> skuList,
            List<string> externalLotList, string loc, string toLoc, KeyValuePair<bool, decimal?> kvScrapQty, List<sku_tc_qr> skuQrList,
            List<string> skuQrInsertList, List<string> skuQrUpdateList);
#endif
        //cp序列号入库
        void SetSerialDetachingData(SerialDetachingDTO data);
        /// <summary>
        /// Set the order with one of these overloads before calling AssemblyOrderSerialDetaching.
        /// </summary>
        void SetAssemblyOrder(string orderid);
        void SetAssemblyOrder(assembly_order order);
        void AssemblyOrderSerialDetaching();
        /// <summary>
        /// Set the order with one of these overloads before calling
        /// DisassemblyOrderSerialDetaching.
        /// </summary>
        void SetDisassemblyOrder(string orderid);
        void SetDisassemblyOrder(disassembly_order order);
        void DisassemblyOrderSerialDetaching();
        /// <summary>
        /// Set the order with one of these overloads before calling VasOrderSerialDetaching.
        /// </summary>
        void SetVasOrder(string orderid);
        void SetVasOrder(vas_order order);
        void VasOrderSerialDetaching();

        /// <summary>
        /// Returns one result for each item processed, so the batch can partly succeed.
        /// </summary>
        List<BatchDealResultDTO> QrProdUseUpdateAndDeductInventory(string whgid, string qrWhgid, List<string> ownerIds);
        /// <summary>
        /// 主动退库入库，SKU标签 成品无批次解码时更新库存转移单状态由 已冻结修改为解码
        /// </summary>
        /// <param name="whgid"></param>
        /// <param name="qrWhgid"></param>
        /// <param name="ownerIds"></param>
        /// <returns></returns>
        /// 
        List<BatchDealResultDTO> ReturnOrderUpdateSkuTcQr(string whgid, string qrWhgid, List<string> ownerIds, List<string> OrderType);
#if CANNOT_COMPILE // implemented by no class and called by nothing in the tree
        void AutoPick(sku_tc_qr qrlist);
#endif

        void SkuTcQrWriteOff(string whgid, string qrWhgid, TcQrWriteOffDTO writeOffDTO);

        /// <summary>
        /// With cureentWh null no warehouse configuration is passed.
        /// </summary>
        List<string> SaveInvSerialList(List<string> shippingOrderIds, string logID, BaseInfoService service, SearchParameters queryparameters, RoleManage.DTO.WHConfigQueryDTO cureentWh = null);
    }
}
