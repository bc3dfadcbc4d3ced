using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.CustomsDeclaration.Garrino;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Bbsp功能实现
    /// </summary>
    public interface IGarrinoService
    {

        /// <summary>
        /// 保存ReceiptLpn
        /// </summary>
        /// <param name="ReceiptDetailLpnDtos">批次信息，及批次数量</param>
        void SaveReceiptLpn(List<ReceiptDetailLpnEditDTO> ReceiptDetailLpnDtos);
        /// <summary>
        /// 导入波次批次
        /// </summary>
        /// <param name="WaveLotImportDtos">批次信息</param>
        List<SyncResult> WaveLotImport(List<WaveLotImportDTO> WaveLotImportDtos);
        /// <summary>
        /// 波次自动备货
        /// </summary>
        /// <param name="search">查询条件</param>
        /// <param name="sqlWhere">拼接sql查询条件</param>
        List<SyncResult> WaveAutoStockUp(SearchParameters search, string sqlWhere);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 波次自动备货
        /// </summary>
        /// <param name="waveID">波次号</param>
        /// <param name="excuteMode">执行方式，1：异步执行，0：同步执行</param>
        List<SyncResult> WaveAutoStockUp(string waveID, int excuteMode);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 领取波次备货组设置
        /// </summary>
        /// <param name="query">波次信息</param>
        void AssginStockupTask(QueryModel query);
#endif

        /// <summary>
        /// 库存批次更新
        /// </summary>
        /// <param name="receiptId">收货单号</param> 
        /// <param name="lpnId">外部容器号</param>
        /// <param name="udf">更新的批次信息</param>
        void UpdateInvLotAttribute(string receiptId, string lpnId, UpdateUdfDTO udf);

        /// <summary>
        /// 出库订单明细批次属性添加
        /// </summary>
        /// <param name="orderId">订单Id</param>
        /// <param name="customerId">客户Id</param>
        void AppendOrderDetailLotAttrConstraint(string orderId, string customerId);
        /// <summary>
        /// 出库订单/收货单追加批次UDF
        /// </summary>
        /// <param name="orderId">订单Id</param>
        void UpdateAdditionalOrderUdfInfo(string orderId);

        /// <summary>
        /// 波次备货异步拣选，用于备货组手持操作
        /// </summary>
        /// <param name="waveId">波次Id/出库单Id</param>
        /// <param name="skuId">商品条码</param>
        /// <param name="uomId">拣选单位</param>
        /// <param name="pickQty">拣选数量</param>
        /// <param name="loc">拣选库位</param>
        /// <param name="lot">拣选批次信息</param>
        /// <returns>拣选结果数据类，带提示方式
        /// ShowModule:备货完成:Finish,选择拣选数量:SetQty,选择批次:SetLot,选择容器:SetBindContainer,",
        /// ShowModuleContent:备货完成数量:  81,拣选已完成所有工作,请复核出货工作台上待出库订单;完成批次号:22056001,拣选已完成所有工作,请复核出货工作台上待出库订单;请输入拣选数量\nSku: 22K56001\nSku可用数量： 200;请输入拣选数量\nSku: 22056239\nSku可用数量： 76;拣选库位：177050301-01,尾箱.已绑定150;请扫描容器，绑定容器", "CurrentModule":"SetBindContainer，
        /// ErrorMessage:备用",
        /// IsSuccess:true,
        /// QtyUnit：散件,
        /// UomId: EA,
        /// AvailableQty：15，
        /// Loc: 库位,
        /// Sku: 商品条码,
        /// Lot:批次属性,}
        /// </returns>
        StockupPickResultDTO WaveStockupExecAsync(string waveId, string skuId, string uomId, decimal pickQty, string loc, LotAttributeEditDTO lot);
    }
}
