using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 拆卸管理服务接口
    /// </summary>
    public interface IDisassemblyService
    {
        #region 拆卸单相关
        /// <summary>
        /// 查询拆卸单
        /// </summary>
        /// <param name="seachParameters">seachParameters</param>
        /// <returns>返回结果</returns>
        List<DisassemblyOrderQueryDTO> SearchDisassemblyOrder(SearchParameters seachParameters);

        /// <summary>
        /// 简要查询，默认获取无效明细
        /// </summary>
        /// <param name="id">维护作业单ID</param>
        /// <returns>返回结果</returns>
        DisassemblyOrderEditDTO GetDisassemblyOrderEditDtpoById(string id);

        /// <summary>
        /// 拆卸明细查询
        /// </summary>
        /// <param name="seachParameters">seachParameters</param>
        /// <returns>返回结果</returns>
        List<DisassemblyDetailQueryDTO> GetDisassemblyDetailQueryDto(SearchParameters seachParameters);
        /// <summary>
        /// 拆卸bom查询
        /// </summary>
        /// <param name="seachParameters">seachParameters</param>
        /// <returns>返回结果</returns>
        List<DisassemblyBomDetailQueryDTO> GetDisassemblyBomDetailQueryDto(SearchParameters seachParameters);

        /// <summary>
        /// 添加拆卸bom详情
        /// </summary>
        /// <param name="adto">adto</param>
        /// <returns>返回结果</returns>
        string AddDisassemblyBomDetail(DisassemblyBomDetailEditDTO adto);

        /// <summary>
        /// 添加拆卸明细
        /// </summary>
        /// <param name="disassemblyDetailDto">disassemblyDetailDto</param>
        /// <returns>返回结果</returns>
        string SaveDetail(DisassemblyDetailEditDTO disassemblyDetailDto);

        /// <summary>
        /// 新增拆卸单
        /// </summary>
        /// <param name="adto">单据头</param>
        /// <param name="param">参数</param>
        /// <param name="IsBde"></param>
        /// <returns></returns>
        string AddDisassemblyOrder(DisassemblyOrderEditDTO adto, AssemblyOrderParameter param,bool IsBde=false);

        /// <summary>
        /// 新增拆卸单2
        /// </summary>
        /// <param name="dto"></param>
        /// <param name="param"></param>
        /// <param name="IsBde"></param>
        /// <returns></returns>
        string AddDisassemblyOrder2(DisassemblyOrderEditDTO dto, AssemblyOrderParameter param, bool IsBde = false);

        /// <summary>
        /// 修改拆卸单
        /// </summary>
        /// <param name="adto">单据头</param>
        /// <returns>返回结果</returns>
        string UpdateDisassemblyOrder(DisassemblyOrderEditDTO adto);

        /// <summary>
        /// 获取打单的汇总+明细数据
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<DisassemblyPickDetailQueryDTO> GetDisassemblyPickDetailQueryDto(SearchParameters seachParameters);

        /// <summary>
        /// 获取上架的汇总+明细数据
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<DisassemblyPutawayDetailQueryDTO> GetDisassemblyPutawayDetailQueryDto(SearchParameters seachParameters);

        /// <summary>
        /// 删除拆卸订单
        /// </summary>
        /// <param name="DisassemblyIds"></param>
        /// <returns></returns>
        List<SyncResult> DeleteDisassemblyOrder(List<string> DisassemblyIds);

        /// <summary>
        /// 删除bom（解绑bom）
        /// </summary>
        /// <param name="disassemblyId"></param>
        /// <param name="lineIds"></param>
        void DeleteDisassemblyBomDetail(string disassemblyId, List<decimal> lineIds);

        /// <summary>
        /// Addresses BOM lines the same way as DeleteDisassemblyBomDetail: the disassembly order id
        /// plus a list of decimal line ids.
        /// </summary>
        void UpdateBomDetailIsMainDisassembly(string disassemblyId, List<decimal> lineIds);

        /// <summary>
        /// 修改拣货单
        /// </summary>
        /// <param name="v"></param>
        /// <returns></returns>
        string UpdateDisassemblyPickDetailQueryDto(HandoverDTO v);
        #endregion
        #region 分配相关
        /// <summary>
        /// 手动分配查询
        /// </summary>
        /// <param name="BDAllocateEditDto"></param>
        /// <returns></returns>
        List<ShippingWhDetailQueryDTO> GetManualAllocateInvData(DisassemblyBDAllocateEditDTO BDAllocateEditDto);

        /// <summary>
        /// 自动分配库存
        /// </summary>
        /// <param name="disassemblyId"></param>
        /// <returns></returns>
        List<SyncResult> AutoAllocate(string disassemblyId);

        /// <summary>
        /// Overload of AutoAllocate that also takes lots as one string rather than a list; the
        /// one-argument form has no lots argument at all.
        /// </summary>
        List<SyncResult> AutoAllocate(string disassemblyId, string lots);

        /// <summary>
        /// 手动分配库存
        /// </summary>
        /// <param name="shippingpicklist"></param>
        /// <returns></returns>
        string ManualAllocateDisassembly(List<ShippingPickDetailQueryDTO> shippingpicklist);

        /// <summary>
        /// 取消分配库存
        /// </summary>
        /// <param name="disassemblyPickId"></param>
        /// <returns></returns>
        string CancelAllocateDisassembly(List<string> disassemblyPickId);
        #endregion

        #region 拆卸单执行打单、取消
        /// <summary>
        /// 执行打单
        /// </summary>
        /// <param name="aplist"></param>
        /// <returns></returns>
        List<SyncResult> ExecuteDisassemblyPick(List<DisassemblyPickDetailQueryDTO> aplist);

        /// <summary>
        /// 取消打单
        /// </summary>
        /// <param name="disassemblyPickIds"></param>
        /// <returns></returns>
        List<SyncResult> CancelDisassemblyPick(List<string> disassemblyPickIds);
        #endregion

        #region 执行收货和上架取消收货
        /// <summary>
        /// 执行收货和上架
        /// </summary>
        /// <param name="disassemblyIds"></param>
        /// <returns></returns>
        List<SyncResult> ExeDisassemblyOrder(List<string> disassemblyIds);

        /// <summary>
        /// 执行收货和上架
        /// </summary>
        /// <param name="disassemblyId"></param>
        /// <param name="receiveds"></param>
        /// <param name="IsForceWholeOrder"></param>
        /// <param name="detailList"></param>
        /// <param name="pick"></param>
        /// <param name="IsChenkLot"></param>
        /// <param name="fromLpnId"></param>
        void ExeDisassemblyOrder(string disassemblyId, List<DisassemblyOrderReceivedReqeustDTO> receiveds, bool IsForceWholeOrder = true, List<disassembly_detail> detailList = null, disassembly_pick_detail pick = null, bool IsChenkLot = false,string fromLpnId = null);

        /// <summary>
        /// 执行结单
        /// </summary>
        /// <param name="disassemblyIds"></param>
        /// <returns></returns>
        List<SyncResult> DisassemblyOrderClose(List<string> disassemblyIds);

        /// <summary>
        /// 强制结单
        /// </summary>
        /// <param name="disassemblyIds"></param>
        /// <returns></returns>
        List<SyncResult> DisassemblyForciblyClose(List<string> disassemblyIds);
        #endregion

        #region 拆卸上架
        /// <summary>
        /// 手动上架
        /// </summary>
        /// <param name="putawayDto"></param>
        /// <returns></returns>
        string DisassemblyManualPutaway( DisassemblyPutawayDetailQueryDTO putawayDto);
        /// <summary>
        /// 取消上架功能
        /// </summary>
        /// <param name="putPickId"></param>
        /// <returns></returns>
        string CancelDisassemblyPutaway(List<string> putPickId);

        /// <summary>
        /// 上架
        /// </summary>
        /// <param name="putPickId"></param>
        /// <returns></returns>
        string DisassemblyPutaway(List<string> putPickId);
        #endregion
        #region VAS
        /// <summary>
        /// 取消VAS
        /// </summary>
        /// <param name="disassemblyIds"></param>
        /// <returns></returns>
        List<SyncResult> CancelDisassemblyOrder(List<string> disassemblyIds);
        /// <summary>
        /// 拆卸单确认拣货
        /// </summary>
        /// <param name="disassemblyIds"></param>
        /// <returns></returns>
        List<SyncResult> DisassemblyConfirmPick(List<string> disassemblyIds);

        /// <summary>
        /// 确认拆卸
        /// </summary>
        /// <param name="pickedDetails"></param>
        /// <returns></returns>
        List<SyncResult> DisassemblyConfirmComplete(List<DisassemblyPickDetailQueryDTO> pickedDetails, bool isSupplementDisassembly = true);
        #endregion
        /// <summary>
        ///  检查是否需要反算本品
        /// </summary>
        /// <param name="disassemblyOrderId"></param>
        /// <returns></returns>
        bool CheckDisassemblyBomQtyNeedBackCalc(string disassemblyOrderId);

        /// <summary>
        /// 批量创建拆卸订单
        /// </summary>
        /// <param name="disassemblyOrderList"></param>
        /// <returns></returns>
        List<string> BatchCreateDisassemblyOrder(List<DisassemblyOrderEditDTO> disassemblyOrderList, AssemblyOrderParameter param);

        /// <summary>
        /// WMS22-接口-拆卸订单取消
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        List<SyncResult> DisassemblyOrderCancel(List<string> ids, DisassemblyOrderEditDTO udfDto = null);

        /// <summary>
        /// Batch form: the ids go in as a list and the outcome comes back as a SyncResult list,
        /// like the delete, close and cancel operations above.
        /// </summary>
        List<SyncResult> RevokerBillingInvoice(List<string> assemblyIds);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Returns the same DTO type that SaveDisassemblyMultiLot accepts, so a read, edit and save
        /// goes through MultiLotDisassemblyDTO.
        /// </summary>
        MultiLotDisassemblyDTO GetMultiLotDisassembly(string disassemblyId);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Takes the whole MultiLotDisassemblyDTO for one order and reports the outcome as a
        /// SyncResult list.
        /// </summary>
        List<SyncResult> SaveDisassemblyMultiLot(MultiLotDisassemblyDTO multiLotDisassembly);
#endif

        /// <summary>
        /// Batch save of order headers; the outcome comes back as a SyncResult list rather than the
        /// string that UpdateDisassemblyOrder returns.
        /// </summary>
        List<SyncResult> BatchSaveDisassemblyOrder(List<DisassemblyOrderEditDTO> disassemblyDtoList);

        /// <summary>
        /// Batch counterpart of AddDisassemblyBomDetail, which handles one BOM line and returns a
        /// string.
        /// </summary>
        List<SyncResult> BatchSaveDisassemblyBomDetail(List<DisassemblyBomDetailEditDTO> disassemblyBomDetailDtoList);

        /// <summary>
        /// Takes the same list type as BatchSaveDisassemblyBomDetail and also returns a SyncResult
        /// list.
        /// </summary>
        List<SyncResult> SaveDisassemblyBomDetail(List<DisassemblyBomDetailEditDTO> disassemblyBomDetailDtoList);

        /// <summary>
        /// Works on a list of ids and reports the outcome as a SyncResult list.
        /// </summary>
        List<SyncResult> ModifySyncFlag(List<string> idList);

        /// <summary>
        /// Sets DisassemblyOptions on the service instance and returns nothing, so the options are
        /// held by the instance.
        /// </summary>
        void SetDissassemblyOptions(DisassemblyOptions disassemblyOptions);

        /// <summary>
        /// Takes a list of disassembly ids and returns a SyncResult list, like
        /// DisassemblyOrderClose.
        /// </summary>
        List<SyncResult> CancelCloseOrder(List<string> disassemblyIdList);
    }
}
