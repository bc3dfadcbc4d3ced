using System;
using System.Collections.Generic;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.UnitTrans.Response;
using SCM.Contract.Cloud.Info;
using SCM.Contract.Cloud.Input;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.DataStroage;

namespace SCM.WMS7.Service.IService
{
    public interface IAssemblyService : IHasGenerateLot
    {
        #region  查询

        #region 根据条件查询组装加工单
        /// <summary>
        /// 根据条件查询组装加工单
        /// </summary>
        /// <param name="seachParameters">查询条件参数</param>
        /// <returns>组装加工单集合</returns>
        List<AssemblyOrderQueryDTO> SearchAssemblyOrder(SearchParameters seachParameters);

        #endregion 根据条件查询组装加工单

        #region 查询组装加工单组装件明细QueryDto
        /// <summary>
        /// 查询组装加工单组装件明细QueryDto
        /// </summary>
        /// <param name="seachParameters">查询条件参数</param>
        /// <returns>组装加工单组装件明细QueryDto集合</returns>
        List<AssemblyBomDetailQueryDTO> GetAssemblyBomDetailQueryDto(SearchParameters seachParameters);
        #endregion 查询组装加工单组装件明细QueryDto

        #region 查询组装加工单组装件配货明细QueryDto
        /// <summary>
        /// 查询组装加工单组装件配货明细QueryDto
        /// </summary>
        /// <param name="seachParameters">查询条件参数</param>
        /// <returns>组装加工单组装件配货QueryDto集合</returns>
        List<AssemblyPickDetailQueryDTO> GetAssemblyPickDetailQueryDto(SearchParameters seachParameters);


        /// <summary>
        /// 查询短范围推荐的货所在的领料清单
        /// </summary>
        /// <param name="search">查询条件</param>
        /// <returns>组装加工单集合</returns>
        List<SCM.WMS7.Model.Models.assembly_pick_detail> SearchPickDetails(QueryModel search);

        /// <summary>
        /// Uses the same QueryModel as SearchPickDetails rather than SearchParameters, and returns
        /// only ids as strings instead of full pick detail rows.
        /// </summary>
        List<String> SearchIds(QueryModel search);
        #endregion 查询组装加工单组装件配货明细QueryDto
        #endregion 查询

        #region 序列号

        #region 查询组装加工单序列号QueryDto
        /// <summary>
        /// 查询组装加工单序列号QueryDto
        /// </summary>
        /// <param name="seachParameters">查询条件参数</param>
        /// <returns>组装加工单序列号QueryDto集合</returns>
        List<AssemblySerialDetailQueryDTO> SearchAssemblySerialDetails(SearchParameters seachParameters);
        #endregion 查询组装加工单序列号QueryDto


        /// <summary>
        /// 批量保存序列号
        /// </summary>
        /// <param name="datas">保存数据</param>
        void BatchSaveAssemblySerial(List<AssemblySerialDetailEditDTO> datas);


        /// <summary>
        /// 保存序列号
        /// </summary>
        /// <param name="data">保存数据</param>
        void SaveAssemblySerial(AssemblySerialDetailEditDTO data);

        /// <summary>
        /// 删除序列号
        /// </summary>
        /// <param name="guids">guid列表</param>
        void DelAssemblySerialDetail(List<string> guids);
        #endregion 序列号

        #region 分组字段
        /// <summary>
        /// 获取组装明细queryDto
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<AssemblyDetailQueryDTO> GetAssemblyDetailQueryDto(SearchParameters seachParameters);

        /// <summary>
        /// 明细分组
        /// </summary>
        /// <param name="data"></param>
        /// <param name="groupFieldIds"></param>
        /// <returns></returns>
        List<AssemblyDetailQueryDTO> ToGroupByFieldIds(List<AssemblyDetailQueryDTO> data, List<string> groupFieldIds);
        #endregion

        /// <summary>
        /// 组装加工上架配货单详情
        /// </summary>
        /// <param name="seachParameters">查询参数</param>
        /// <returns></returns>
        List<AssemblyPutawayDetailQueryDTO> GetAssemblyPutawayDetailQueryDto(SearchParameters seachParameters);

        #region  新增/修改

        #region 根据id查询一条组装加工单编辑模型
        /// <summary>
        /// 根据id查询组装加工单编辑模型
        /// </summary>
        /// <param name="id">组装加工Id</param>
        /// <returns>组装加工单编辑模型</returns>
        AssemblyOrderEditDTO GetAssemblyOrderEditDtpoById(string id);
        #endregion 根据id查询一条组装加工单编辑模型

        #region 新增组装加工单
        /// <summary>
        /// 新增组装加工单
        /// </summary>
        /// <param name="adto">组装加工单编辑实体</param>
        /// <param name="param">业务信息参数</param>
        /// <returns>新增成功的组装加工单Id</returns>
        string AddAssemblyOrder(AssemblyOrderEditDTO adto, AssemblyOrderParameter param);
        #endregion 新增组装加工单

        #region  根据id编辑组装加工单
        /// <summary>
        /// 根据ID编辑一条组装加工单记录
        /// </summary>
        /// <param name="adto">编辑数据对象</param>
        /// <returns>编辑的ID</returns>
        string UpdateAssemblyOrder(AssemblyOrderEditDTO adto);
        #endregion 根据id编辑组装加工单
        #endregion 新增/修改

        #region bom

        #region  新增bom明细
        /// <summary>
        /// 新增Bom明细
        /// </summary>
        /// <param name="adto">bom编辑实体</param>
        /// <returns>新增的BOM组装加工单明细Id</returns>
        string AddAssemblyBomDetail(AssemblyBomDetailEditDTO adto);

        /// <summary>
        /// 批量新增bom明细
        /// </summary>
        /// <param name="adtos">bom编辑集合</param>
        void AddAssemblyBomDetails(List<AssemblyBomDetailEditDTO> adtos);
        #endregion 新增bom明细

        #region  保存组装加工明细、组装加工主表（组装加工明细与组装加工主表写同一个方法，保证数据一致性，不影响用户操作）
        /// <summary>
        /// 保存组装加工明细、组装加工主表（当前方不用去获取组装加工主表数据，直接新增或保存明细数据即可，
        /// 平台根据传回来的主键自动去查询组装加工主表数据到组装加工明细的响应字段）
        /// </summary>
        /// <param name="assemblyDetailDto">组装加工明细编辑Dto</param>
        /// <returns>组装加工明细Id</returns>
        string SaveDetail(AssemblyDetailEditDTO assemblyDetailDto);
        #endregion 保存组装加工明细、组装加工主表（组装加工明细与组装加工主表写同一个方法，保证数据一致性，不影响用户操作）

        #region  一键删除当前组装加工下的所有相关数据
        /// <summary>
        /// 一键删除当前组装加工下的所有相关数据
        /// </summary>
        /// <param name="AssemblyIds">组装加工Id列表</param>
        List<SyncResult> DeleteAssemblyOrder(List<string> AssemblyIds);

        #endregion 一键删除当前组装加工下的所有相关数据

        #region 删除Bom明细
        /// <summary>
        /// 根据组装加工单id和组装加工单明细行删除Bom组装加工明细
        /// </summary>
        /// <param name="assemblyId">组装加工单id</param>
        /// <param name="lineIds">组装加工单明细行表主键集合</param>
        void DeleteAssemblyBomDetail(string assemblyId, List<decimal> lineIds);
        #endregion 删除Bom明细

        #region 更新子件是否主组装件
        /// <summary>
        /// 根据组装加工单子件是否主组装件
        /// </summary>
        /// <param name="assemblyId">组装加工单id</param>
        /// <param name="lineIds">组装加工单明细行表主键集合</param>
        void UpdateBomDetailIsMainAssembly(string assemblyId, List<decimal> lineIds);
        #endregion 更新子件是否主组装件

        #endregion bom

        #region 领料（配货）

        #region 修改组装加工单配货明细
        /// <summary>
        /// 手动分配修改支持有多个批次领料
        /// </summary>
        /// <param name="v"></param>
        string UpdateAssemblyPickDetailQueryDto(HandoverDTO v);
        #endregion 修改组装加工单配货明细

        #region  手动分配获取库存
        /// <summary>
        /// 手动分配获取库存
        /// </summary>
        /// <param name="BDAllocateEditDto">分配编辑Dto</param>
        /// <returns>库存列表</returns>
        List<ShippingWhDetailQueryDTO> GetManualAllocateInvData(AssemblyBDAllocateEditDTO BDAllocateEditDto);

        /// <summary>
        /// 手动分配
        /// </summary>
        /// <param name="shippingpicklist">出货单领料单— 出货单明细ID(发货校验时，更新ShipID=发货出货单明细ID)</param>
        string ManualAllocateAssembly(List<ShippingPickDetailQueryDTO> shippingpicklist);
        #endregion 手动分配获取库存

        #region 库存分配
        /// <summary>
        /// 库存分配(从已排序的库存里面获取分配的库存)
        /// </summary>
        /// <param name="assemblyId">组装加工单id</param>
        void InventoryAllocate(string assemblyId);
        #endregion 库存分配

        #region 取消配货
        /// <summary>
        /// 取消配货
        /// </summary>
        /// <param name="assemblyPickId">组装加工单Id集合</param>
        string CancelAllocateAssembly(List<string> assemblyPickId);
        #endregion 取消配货

        #endregion 领料（配货）

        #region 组装

        #region 作业生成组装加工单明细
        /// <summary>
        /// 生成组装加工明细
        /// 例：
        /// var receiveds = new List<AssemblyOrderReceivedReqeustDTO> {
        /// new AssemblyOrderReceivedReqeustDTO{ SkuId="SKU01", Qty=1},
        /// new AssemblyOrderReceivedReqeustDTO{ SkuId="SKU02", Qty=1},
        /// new AssemblyOrderReceivedReqeustDTO{ SkuId="SKU03", Qty=1},
        /// }
        /// CreatedAssemblyDetail("A001", receiveds, lot);
        /// </summary>
        /// <param name="assemblyId">组装ID</param>
        /// <param name="receiveds">接收数据集合</param>
        List<assembly_detail> CreatedAssemblyDetail(string assemblyId, List<AssemblyOrderReceivedReqeustDTO> receiveds, LotAttributeEditDTO lot);
        #endregion 作业生成组装加工单明细

        #region  组装加工作业 粘贴
        /// <summary>
        /// 组装加工发货确认（ShipQty -= item.AlctShipQty;）
        /// </summary>
        /// <param name="assemblyId">组装加工Id</param>
        void ComfirmPick(string assemblyId);

        /// <summary>
        /// 执行组装加工单领料
        /// </summary>
        /// <param name="aplist">领料明细</param>
        List<SyncResult> ExecuteAssemblyPick(List<AssemblyPickDetailQueryDTO> aplist);

        /// <summary>
        /// 取消领料
        /// </summary>
        /// <param name="assemblyPickId"></param>
        /// <returns></returns>
        List<SyncResult> CancelAssemblyPick(List<string> assemblyPickId);

        /// <summary>
        /// 执行组装加工
        /// </summary>
        /// <param name="assemblyId">组装Id</param>
        void ExeAssemblyOrder(string assemblyId);

        /// <summary>
        /// 执行组装加工
        /// </summary>
        /// <param name="assemblyId">组装Id</param>
        /// <param name="lineIds">明细行id</param>
        void ExeAssemblyOrder(string assemblyId, List<decimal> lineIds);

        /// <summary>
        /// 执行组装加工（返回执行json结果）
        /// </summary>
        /// <param name="assemblyId">组装Id</param>
        /// <returns>执行json结果</returns>
        List<SyncResult> ExeAssemblyOrder(List<string> assemblyId);

        /// <summary>
        /// 取消组装加工
        /// </summary>
        /// <param name="assemblyIdList">组装Id</param>
        List<SyncResult> CancelAssemblyOrder(List<string> assemblyIdList);


        #endregion  组装加工作业 粘贴

        #region 上架
        /// <summary>
        /// 组装加工单上架 手动上架作业
        /// </summary>
        /// <param name="putawayDto">手动上架lpnId明细</param>
        string AssemblyManualPutaway(AssemblyPutawayDetailQueryDTO putawayDto);

        /// <summary>
        /// 组装加工单上架
        /// </summary>
        /// <param name="putPickId">上架ID</param>
        string AssemblyPutaway(List<string> putPickId);
        #region 取消上架
        /// <summary>
        /// 取消上架
        /// </summary>
        /// <param name="putPickId"></param>
        string CancelAssemblyPutaway(List<string> putPickId);
        #endregion 取消上架
        #endregion 上架


        #region 关闭
        /// <summary>
        /// 关闭组装加工单
        /// </summary>
        /// <param name="assemblyId"></param>
        List<SyncResult> AssemblyOrderClose(List<string> assemblyId);
        #endregion 关闭

        #region 取消组装业务

        #region 强制关闭
        /// <summary>
        /// 组装加工单强制关闭（更新代码结构）
        /// </summary>
        /// <param name="assemblyId"></param>
        List<SyncResult> AssemblyForciblyClose(List<string> assemblyId);
        #endregion 强制关闭

        #endregion 取消组装业务

        #endregion 组装

        /// <summary>
        /// 是否允许同时分配组装单，拆分批次
        /// </summary>
        bool CanPartAssembly { get; set; }

        /// <summary>
        /// 主信息
        /// </summary>
        assembly_order Order { get; }

        /// <summary>
        /// 组装BOM明细
        /// </summary>
        List<assembly_bom_detail> BomDetails { get; }

        #region 批量新增组装加工单
        /// <summary>
        /// 批量新增组装加工单
        /// </summary>
        /// <param name="assemblyOrderList">组装加工单集合</param>
        /// <param name="param">业务信息参数</param>
        List<string> BatchCreateAssemblyOrder(List<AssemblyOrderEditDTO> assemblyOrderList, AssemblyOrderParameter param);
        #endregion 批量新增组装加工单

        #region 组装加工单取消
        /// <summary>
        /// 组装加工单取消
        /// </summary>
        List<SyncResult> AssemblyOrderCancel(List<string> ids, AssemblyOrderEditDTO udfDto = null);
        #endregion 组装加工单取消

        /// <summary>
        /// 解除已开票的组装加工结算发票
        /// </summary>
        /// <param name="assemblyIds">组装加工Ids</param>
        List<SyncResult> RevokerBillingInvoice(List<string> assemblyIds);

        /// <summary>
        /// 查询已经从物料继承的批次数
        /// </summary>
        /// <param name="assemblyId">组装加工单ID</param>
        int GetInheritedLotCount(string assemblyId);

        /// <summary>
        /// 获取多批次组装加工的批次明细
        /// </summary>
        /// <param name="assemblyId">组装加工单ID</param>
        /// <returns>多批次组装加工的批次明细</returns>
        MultiLotAssemblyDTO GetMultiLotAssembly(String assemblyId);

        /// <summary>
        /// 组装加工的BOM支持多批次的保存
        /// </summary>
        /// <param name="multiLotDetail">多批次</param>
        List<SyncResult> SaveAssemblyMultiLot(List<AssemblyMultiLotDetailDTO> multiLotDetail);

        #region 批量保存组装加工单
        /// <summary>
        /// 批量保存组装加工
        /// </summary>
        /// <param name="assemblyDtoList">编辑对象集合</param>
        List<SyncResult> BatchSaveAssemblyOrder(List<AssemblyOrderEditDTO> assemblyDtoList);
        #endregion 批量保存组装加工单

        #region 批量保存组装加工明细
        /// <summary>
        /// 批量保存组装加工明细
        /// </summary>
        /// <param name="assemblyBomDetailDtoList">编辑对象集合</param>
        List<SyncResult> BatchSaveAssemblyBomDetail(List<AssemblyBomDetailEditDTO> assemblyBomDetailDtoList);
        #endregion 批量保存组装加工明细

        #region 保存组装明细

        /// <summary>
        /// 保存组装加工明细
        /// </summary>
        /// <param name="assemblyBomDetailDtoList">编辑对象集合</param>
        List<SyncResult> SaveAssemblyBomDetail(List<AssemblyBomDetailEditDTO> assemblyBomDetailDtoList);
        #endregion 保存组装明细

        #region 修改同步标识
        /// <summary>
        ///组装加工单修改同步标识
        /// </summary>
        /// <param name="idList">组装加工单Id列表</param>
        List<SyncResult> ModifySyncFlag(List<String> idList);
        #endregion 修改同步标识

        #region 取消结算
        /// <summary>
        /// 取消组装加工单关单结算
        /// </summary>
        /// <param name="assemblyIdList">组装加工单Id列表</param>
        List<SyncResult> CancelCloseOrder(List<string> assemblyIdList);
        #endregion 取消结算

        #region 自动分配
        /// <summary>
        /// 组装加工单自动分配
        /// </summary>
        /// <param name="assemblyIdList">组装加工单Id</param>
        List<SyncResult> AssemblyAutoAllocate(List<string> assemblyIdList);
        #endregion 自动分配


        /// <summary>
        /// 批次属性保存
        /// </summary>
        /// <param name="lotAttr">批次属性</param>
        void SetLotAttribute(LotAttributeEditDTO lotAttr);


        /// <summary>
        /// 物料无收货作业
        /// </summary>
        void SetSkuIsNoReceiving(bool isNoReceiving);

        string CopyAssemblyOrder(string id);

        /// <summary>
        /// Applies one UDFSettingDTO to every order id in the list, so all listed orders receive
        /// the same user-defined field settings.
        /// </summary>
        void UpdateUdf(List<string> orderId, UDFSettingDTO udf);
    }
}
