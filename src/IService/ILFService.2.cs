using SCM.WMS7.DTO.Customization.LF;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Api;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Customer-specific QR and serial processes. SetSerialDetachingData sets the data for serial
    /// detaching. The assembly, disassembly and VAS order flows each follow the same pattern: set
    /// the order by id or by entity, then call the parameterless SerialDetaching method. That
    /// method's input is not passed in, so the matching Set call must come first on the same
    /// instance. The QR batch methods take a warehouse id, a QR warehouse id and owner ids, and
    /// return per-call BatchDealResultDTO lists.
    /// </summary>
    public interface ILFService
    {
        /// <summary>
        /// 保存QR表
        /// </summary>
        /// <param name="qrlists"></param>
        /// <returns></returns>
        void SaveQR(List<sku_tc_qr> qrlists);

#if CANNOT_COMPILE // implemented by no class and called by nothing in the tree
        /// <summary>
        /// 盘点服务端脚本：移动SKU对应的COMM3字段为地点编码的库存记录的COMM4字段值为QR表盘点匹配
        /// </summary>
        /// <param name="SkuList"></param>
        /// <param name="LocationList"></param>
        /// <returns></returns>
        void MoveUpdateQr(string[] SkuList, string[] LocationList);
#endif

#if CANNOT_COMPILE // implemented by no class and called by nothing in the tree
        /// <summary>
        /// 更新电子标签
        /// </summary>
        /// <param name="qrlist"></param>
        void UpdateElectronicLabel(sku_tc_qr qrlist);
#endif

#if CANNOT_COMPILE // implemented by no class and called by nothing in the tree
        /// <summary>
        /// 外部批次库存移库
        /// JY团队：(按单个LPN单)
        /// WMS在实施手机销售移库时会根据LPN查询LPN及其下级标签(LPN下级标签是Case)的外部批次若外部批次改为QR标签TC表QR标签字段值时将拆零的报废标签的库存（LPN是报废标签）移动到报废LPN，悟空未拆零的报废标签需要移动到报废LPN中外部批次是QR标签的和该LPN下的标签（含拆零出来的报废小标签）
        /// 特殊情况：
        /// ① ,②行列点系统默认都会移到回收账套的btw区货区再由WMS报废员工多记录货位将存储点调整何回收仓管理的btw区域
        ///  1. 如果标签是拆分出来的小标签(这时要关联报废LPN的NOTES字段要记录发货小标签的单号)需要移动到库存点BTW6-A-1-2-3 (这个工艺操作过程电脑1。2均要处理)
        /// 2. 如果标签不“是拆分出来的小标签”需要移动到库存点BTW6-A-1-2-3 (这个工艺操作过程电脑14均要处理)
        /// </summary>
        /// <param name="qrWhgid"></param>
        /// <param name="ownerId"></param>
        /// <param name="skuList"></param>
        /// <param name="externalLotList"></param>
        /// <param name="loc"></param>
        /// <param name="toLoc"></param>
        /// <param name="kvScrapQty"></param>
        /// <param name="skuQrList"></param>
        /// <param name="skuQrInsertList"></param>
        /// <param name="skuQrUpdateList"></param>
        /// <returns></returns>
        void LPScrapLabelInvMoveByExternalLot(string qrWhgid, string ownerId, List<SkuQueryDTO> skuList, List<string> externalLotList,
            string loc, string toLoc, KeyValuePair<bool, decimal?> kvScrapQty, 
            List<sku_tc_qr> skuQrList, List<string> skuQrInsertList, List<string> skuQrUpdateList);
#endif

        /// <summary>
        /// 提供给JY团队
        /// 1、服装打包程序：只打包单个LPN单的数据，因为都是单个分配单出货的，设置多个应该没必要
        /// 2、只打包出货单状态是已出库的分配单和发运小票，本身这两者状态都是一致的
        /// 3、只检验发货单的对应的库存上都是ST开头的蓝标，那么可以认为是该打包任务
        /// 4、明细的irn号则是其对应的客户订单，在该任务中不需要打印irn号，
        /// 5、出货单的irn则以数据库中的irn交接符来分割作为打印的内容
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        void SetSerialDetachingData(SerialDetachingDTO data);

        /// <summary>
        /// Two overloads: an order id or a loaded assembly_order.
        /// </summary>
        void SetAssemblyOrder(string orderid);
        void SetAssemblyOrder(assembly_order order);
        void AssemblyOrderSerialDetaching();

        /// <summary>
        /// Two overloads: an order id or a loaded disassembly_order.
        /// </summary>
        void SetDisassemblyOrder(string orderid);
        void SetDisassemblyOrder(disassembly_order order);
        void DisassemblyOrderSerialDetaching();

        /// <summary>
        /// Two overloads: an order id or a loaded vas_order.
        /// </summary>
        void SetVasOrder(string orderid);
        void SetVasOrder(vas_order order);
        void VasOrderSerialDetaching();

        /// <summary>
        /// 生产领用
        /// </summary>
        /// <param name="whgid"></param>
        /// <param name="qrWhgid"></param>
        /// <param name="ownerIds"></param>
        /// <returns></returns>
        List<BatchDealResultDTO> QrProdUseUpdateAndDeductInventory(string whgid, string qrWhgid, List<string> ownerIds);

        /// <summary>
        /// 退货入库
        /// </summary>
        /// <param name="whgid"></param>
        /// <param name="qrWhgid"></param>
        /// <param name="ownerIds"></param>
        /// <param name="OrderType"></param>
        /// <returns></returns>
        List<BatchDealResultDTO> ReturnOrderUpdateSkuTcQr(string whgid, string qrWhgid, List<string> ownerIds, List<string> OrderType);

#if CANNOT_COMPILE // implemented by no class and called by nothing in the tree
        /// <summary>
        /// Takes a single sku_tc_qr row, not a list.
        /// </summary>
        void AutoPick(sku_tc_qr qrlist);
#endif

        /// <summary>
        /// 销帐
        /// </summary>
        /// <param name="whgid"></param>
        /// <param name="qrWhgid"></param>
        /// <param name="writeOffDTO"></param>
        void SkuTcQrWriteOff(string whgid, string qrWhgid, TcQrWriteOffDTO writeOffDTO);

        /// <summary>
        /// Takes a BaseInfoService instance from the caller. cureentWh is optional and defaults to
        /// null.
        /// </summary>
        List<string> SaveInvSerialList(List<string> shippingOrderIds, string logID, BaseInfoService service, SearchParameters queryparameters, WHConfigQueryDTO cureentWh = null);
    }
}
