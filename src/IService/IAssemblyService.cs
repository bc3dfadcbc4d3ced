/*
 * Declares every operation on assembly orders. Read members return header, BOM, pick, serial,
 * detail and putaway rows, mostly as DTOs built from search parameters. Write members create,
 * edit, copy and delete orders and BOM lines, allocate inventory by hand or automatically, cancel
 * allocation, confirm or cancel picks, execute orders in whole or in part, put away output, and
 * close or cancel orders. The contract also exposes state: the Order header, the BomDetails list
 * and a settable CanPartAssembly flag, with SetLotAttribute and SetSkuIsNoReceiving feeding
 * further state. Most batch members take a list of ids and return SyncResult values.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Other;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Microsoft.EntityFrameworkCore.Infrastructure;
using SCM.WMS7.Service.Common.DataStroage;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// ExeAssemblyOrder comes in three overloads: one order id; one order id with decimal line ids,
    /// for running only those lines; and a list of ids that returns SyncResult values. Allocation
    /// likewise has three entry points: InventoryAllocate for one order, ManualAllocateAssembly for
    /// a list of pick detail DTOs, and AssemblyAutoAllocate for a list of orders. Order and
    /// BomDetails have only getters, so callers can read them but cannot replace them through this
    /// contract.
    /// </summary>
    public interface IAssemblyService : IHasGenerateLot
    {
        #region 查

        /// <summary>
        /// 分装单头查询
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<AssemblyOrderQueryDTO> SearchAssemblyOrder(SearchParameters seachParameters);

        /// <summary>
        /// 分装bom查询
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<AssemblyBomDetailQueryDTO> GetAssemblyBomDetailQueryDto(SearchParameters seachParameters);

        /// <summary>
        /// 分装拣货
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<AssemblyPickDetailQueryDTO> GetAssemblyPickDetailQueryDto(SearchParameters seachParameters);

        /// <summary>
        /// Returns raw pick detail rows for a query model, whereas GetAssemblyPickDetailQueryDto
        /// returns DTOs for search parameters; choose the form that matches the filter object the
        /// caller already holds.
        /// </summary>
        List<assembly_pick_detail> SearchPickDetails(QueryModel search);

        /// <summary>
        /// Returns only id strings for a query model, which suits the batch members that take a
        /// list of ids, such as ExeAssemblyOrder or AssemblyOrderClose.
        /// </summary>
        List<string> SearchIds(QueryModel search);

        /// <summary>
        /// 序列号分装明细
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<AssemblySerialDetailQueryDTO> SearchAssemblySerialDetails(SearchParameters seachParameters);

        /// <summary>
        /// 批量保存序列号明细
        /// </summary>
        /// <param name="datas"></param>
        void BatchSaveAssemblySerial(List<AssemblySerialDetailEditDTO> datas);

        /// <summary>
        /// 保存序列号明细
        /// </summary>
        /// <param name="data"></param>
        void SaveAssemblySerial(AssemblySerialDetailEditDTO data);

        /// <summary>
        /// 删除序列号明细
        /// </summary>
        /// <param name="guids"></param>
        void DelAssemblySerialDetail(List<string> guids);

        /// <summary>
        /// 分装明细(取用、产出)
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<AssemblyDetailQueryDTO> GetAssemblyDetailQueryDto(SearchParameters seachParameters);

         /// <summary>
         /// Takes detail DTOs the caller already holds, such as the output of
         /// GetAssemblyDetailQueryDto, and returns them grouped by the listed field ids. The caller
         /// supplies both the rows and the field list, so the grouping keys can change on every
         /// call.
         /// </summary>
         List<AssemblyDetailQueryDTO> ToGroupByFieldIds(List<AssemblyDetailQueryDTO> data, List<string> groupFieldIds);
        /// <summary>
        /// 装配上架
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<AssemblyPutawayDetailQueryDTO> GetAssemblyPutawayDetailQueryDto(SearchParameters seachParameters);
        #endregion

        #region 其他
        /// <summary>
        /// 根据Id获取AssemblyOrderEditDto
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        AssemblyOrderEditDTO GetAssemblyOrderEditDtpoById(string id);
        #endregion

        #region 增、删、改

        /// <summary>
        /// 分装订单
        /// </summary>
        /// <param name="adto"></param>
        /// <returns></returns>
        string AddAssemblyOrder(AssemblyOrderEditDTO adto, AssemblyOrderParameter param);

        /// <summary>
        /// 修改分装单头
        /// </summary>
        /// <param name="adto"></param>
        /// <returns></returns>
        string UpdateAssemblyOrder(AssemblyOrderEditDTO adto);

        /// <summary>
        /// 添加分装明细
        /// </summary>
        /// <param name="adto"></param>
        /// <returns></returns>
        string AddAssemblyBomDetail(AssemblyBomDetailEditDTO adto);

        /// <summary>
        /// 添加分装明细(集合)
        /// </summary>
        /// <param name="adtos"></param>
        /// <returns></returns>
        void AddAssemblyBomDetails(List<AssemblyBomDetailEditDTO> adtos);

        /// <summary>
        /// 保存分装出库明细
        /// </summary>
        /// <param name="assemblyDetailDto"></param>
        /// <returns></returns>
        string SaveDetail(AssemblyDetailEditDTO assemblyDetailDto);

        /// <summary>
        /// 批量删除分装出库明细
        /// </summary>
        /// <param name="AssemblyIds"></param>
        /// <returns></returns>
        List<SyncResult> DeleteAssemblyOrder(List<string> AssemblyIds);

        /// <summary>
        /// 批量删除分装出库明细BOM
        /// </summary>
        /// <param name="assemblyId"></param>
        /// <param name="lineIds"></param>
        /// <returns></returns>
        void DeleteAssemblyBomDetail(string assemblyId, List<decimal> lineIds);

        /// <summary>
        /// 业务待办并执行--分装单状态批量改为已完成
        /// </summary>
        /// <param name="assemblyId"></param>
        /// <param name="lineIds"></param>
        /// <returns></returns>
        void UpdateBomDetailIsMainAssembly(string assemblyId, List<decimal> lineIds);

        /// <summary>
        /// 出库拣货编辑
        /// </summary>
        /// <param name="v"></param>
        /// <returns></returns>
        string UpdateAssemblyPickDetailQueryDto(HandoverDTO v);

        /// <summary>
        /// 获取手工分配库存
        /// </summary>
        /// <param name="BDAllocateEditDto"></param>
        /// <returns></returns>
        List<ShippingWhDetailQueryDTO> GetManualAllocateInvData(AssemblyBDAllocateEditDTO BDAllocateEditDto);

        /// <summary>
        /// 手动分配出库订单
        /// </summary>
        /// <param name="shippingpicklist"></param>
        /// <returns></returns>
        string ManualAllocateAssembly(List<ShippingPickDetailQueryDTO> shippingpicklist);

        /// <summary>
        /// 库存分配
        /// </summary>
        /// <param name="assemblyId"></param>
        void InventoryAllocate(string assemblyId);
    

        /// <summary>
        /// 取消分配
        /// </summary>
        /// <param name="assemblyPickId"></param>
        string CancelAllocateAssembly(List<string> assemblyPickId);

        /// <summary>
        /// 收货同时手动处理分装.
        /// </summary>
        /// <param name="assemblyId"></param>
        /// <param name="receiveds"></param>
        /// <param name="lot"></param>
        /// <returns></returns>
        List<assembly_detail> CreatedAssemblyDetail(string assemblyId, List<DTO.Api.AssemblyOrderReceivedReqeustDTO> receiveds, LotAttributeEditDTO lot);

        /// <summary>
        /// 确认拣货 (非移库)
        /// </summary>
        /// <param name="assemblyId">分装单Id</param>
        void ComfirmPick(string assemblyId);

        /// <summary>
        /// 执行分装拣货
        /// </summary>
        /// <param name="aplist"></param>
        List<SyncResult> ExecuteAssemblyPick(List<AssemblyPickDetailQueryDTO> aplist);

        /// <summary>
        /// 取消分装拣货
        /// </summary>
        /// <param name="assemblyPickId"></param>
        List<SyncResult> CancelAssemblyPick(List<string> assemblyPickId);

        /// <summary>
        /// 执行订单
        /// </summary>
        /// <param name="assemblyId"></param>
        /// <returns></returns>
        void ExeAssemblyOrder(string assemblyId);

        /// <summary>
        /// 局部执行订单
        /// </summary>
        /// <param name="assemblyId"></param>
        /// <param name="lineIds"></param>
        /// <returns></returns>
        void ExeAssemblyOrder(string assemblyId,List<decimal> lineIds);

        /// <summary>
        /// 批量执行订单
        /// </summary>
        /// <param name="assemblyId"></param>
        /// <returns></returns>
        List<SyncResult> ExeAssemblyOrder(List<string> assemblyId);

        /// <summary>
        /// 批量取消分装作业
        /// </summary>
        /// <param name="assemblyIdList"></param>
        /// <returns></returns>
        List<SyncResult> CancelAssemblyOrder(List<string> assemblyIdList);

        /// <summary>
        /// 装配上架 
        /// </summary>
        /// <param name="putawayDto"></param>
        string AssemblyManualPutaway(AssemblyPutawayDetailQueryDTO putawayDto);


        /// <summary>
        /// 装配上架 
        /// </summary>
        /// <param name="putPickId"></param>
        string AssemblyPutaway(List<string> putPickId);

        /// <summary>
        /// 取消装配上架  
        /// </summary>
        /// <param name="putPickId"></param>
        string CancelAssemblyPutaway(List<string> putPickId);

        /// <summary>
        /// 手动关闭分装单
        /// </summary>
        /// <param name="assemblyId"></param>
        /// <returns></returns>
        List<DTO.Other.SyncResult> AssemblyOrderClose(List<string> assemblyId);

        /// <summary>
        /// 强制关闭分装单
        /// </summary>
        /// <param name="assemblyId"></param>
        /// <returns></returns>
        List<DTO.Other.SyncResult> AssemblyForciblyClose(List<string> assemblyId);

        /// <summary>
        /// 是否可以分装
        /// </summary>
        bool CanPartAssembly { get; set; }

        /// <summary>
        /// 分装单头
        /// </summary>
        assembly_order Order { get; }

        /// <summary>
        /// 分装bom主件
        /// </summary>
        List<assembly_bom_detail> BomDetails { get; }
        /// <summary>
        /// 创建分装单
        /// </summary>
        /// <param name="assemblyOrderList"></param>
        /// <returns></returns>
        List<string> BatchCreateAssemblyOrder(List<AssemblyOrderEditDTO> assemblyOrderList, AssemblyOrderParameter param);

        /// <summary>
        /// 批量取消分装单
        /// </summary>
        /// <param name="ids"></param>
        /// <param name="udfDto"></param>
        /// <returns></returns>
        List<SyncResult> AssemblyOrderCancel(List<string> ids, AssemblyOrderEditDTO udfDto = null);
        /// <summary>
        /// 撤销计费单
        /// </summary>
        /// <param name="assemblyIds"></param>
        /// <returns></returns>
        List<SyncResult> RevokerBillingInvoice(List<string> assemblyIds);

        /// <summary>
        /// 获取批属性继承项数量
        /// </summary>
        /// <param name="assemblyId"></param>
        /// <returns></returns>
        int GetInheritedLotCount(string assemblyId);

        /// <summary>
        /// 获取分装单批属性
        /// </summary>
        /// <param name="assemblyId"></param>
        /// <returns></returns>
        MultiLotAssemblyDTO GetMultiLotAssembly(string assemblyId);
        /// <summary>
        /// 保存分装单批属性
        /// </summary>
        /// <param name="multiLotDetail"></param>
        /// <returns></returns>
        List<SyncResult> SaveAssemblyMultiLot(List<AssemblyMultiLotDetailDTO> multiLotDetail);

        /// <summary>
        /// Saves a batch of order DTOs and returns SyncResult values, the same reporting shape that
        /// the other list members here use.
        /// </summary>
        List<SyncResult> BatchSaveAssemblyOrder(List<AssemblyOrderEditDTO> assemblyDtoList);
        /// <summary>
        /// BatchSaveAssemblyBomDetail and SaveAssemblyBomDetail have the same parameter and return
        /// types, so their signatures alone do not tell them apart; AddAssemblyBomDetails takes the
        /// same list type but returns nothing.
        /// </summary>
        List<SyncResult> BatchSaveAssemblyBomDetail(List<AssemblyBomDetailEditDTO> assemblyBomDetailDtoList);
        /// <summary>
        /// Unlike AddAssemblyBomDetail, which takes one DTO and returns a string, this takes a list
        /// and returns SyncResult values.
        /// </summary>
        List<SyncResult> SaveAssemblyBomDetail(List<AssemblyBomDetailEditDTO> assemblyBomDetailDtoList);
        /// <summary>
        /// Takes a list of id strings and reports through SyncResult values; no flag value is
        /// passed in, so the implementation decides the value it sets.
        /// </summary>
        List<SyncResult> ModifySyncFlag(List<string> idList);
        /// <summary>
        /// Takes a list of order id strings, the same input that AssemblyOrderClose and
        /// AssemblyForciblyClose take.
        /// </summary>
        List<SyncResult> CancelCloseOrder(List<string> assemblyIdList);
        /// <summary>
        /// Allocates a list of orders in one call and returns SyncResult values, unlike
        /// InventoryAllocate, which takes one id and returns nothing.
        /// </summary>
        List<SyncResult> AssemblyAutoAllocate(List<string> assemblyIdList);

        /// <summary>
        /// 设置商品批属性， 会将商品批属性主动关联
        /// </summary>
        /// <param name="lotAttr"></param>
        void SetLotAttribute(LotAttributeEditDTO lotAttr);

        /// <summary>
        /// 设置商品无需码收货
        /// </summary>
        /// <param name="isNoReceiving"></param>
        void SetSkuIsNoReceiving(bool isNoReceiving);

        /// <summary>
        /// 复制新增分装订单
        /// </summary>
        /// <param name="id">分装订单ID</param>
        string CopyAssemblyOrder(string id);
        #endregion

        /// <summary>
        /// 批量回显
        /// </summary>
        /// <param name="orderId">id列表</param>
        /// <param name="udf">保存的udf值</param>
        /// <returns></returns>
        void UpdateUdf(List<string> orderId, UDFSettingDTO udf);
    }
}
