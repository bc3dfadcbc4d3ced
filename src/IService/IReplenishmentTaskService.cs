using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inv;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Builds replenishment previews and tasks; Init chooses the template before the other members
    /// are used.
    /// </summary>
    public interface IReplenishmentTaskService
    {
        /// <summary>
        /// Inventory rows held on the service between calls.
        /// </summary>
        List<vinventory> InvMoveInvs { get; set; }

        /// <summary>
        /// Read-only; exposes the template set by Init.
        /// </summary>
        replenishment_template Template { get; }

        /// <summary>
        /// Selects the replenishment template by id.
        /// </summary>
        void Init(string templateId);

        /// <summary>
        /// waveId and isExcludeInv default to null, so callers may leave them out.
        /// </summary>
        void Init(replenishment_template template, string waveId = null,bool? isExcludeInv=null);

        #region 预览补货任务

        /// <summary>
        /// 生成补货预览的请求实体
        /// </summary>
        /// <param name="skuRep"></param>
        /// <param name="request"></param>
        /// <returns></returns>
         IEnumerable<ReplenishmentPreViewRequestDTO> GenerateRepPreView(
             sku_replenishment skuRep,
             ReplenishmentPreViewRequest request);

         /// <summary>
         /// 分拆预览
         /// </summary>
         /// <param name="repRequest"></param>
         /// <param name="diffLotFields"></param>
         /// <returns></returns>
        List<ReplenishmentPreViewDTO> GeneratePre(List<ReplenishmentPreViewRequestDTO> repRequest,List<string> diffLotFields=null);

        /// <summary>
        /// 上架库存处理
        /// </summary>
        /// <param name="repPres"></param>
        /// <param name="invs"></param>
        void DisposeInv(List<ReplenishmentPreViewDTO> repPres, List<vinventory> invs = null);

       
        #endregion

        /// <summary>
        /// Replenishment tasks held on the service between calls; ReplenishmentIds is read-only.
        /// </summary>
        List<replenishment> Replenishments { get; set; }
        List<string> ReplenishmentIds { get; }
        string RotationRuleId { get; set; }
        bool AllowLpnPartAvailable { get; set; }

        /// <summary>
        /// Inventory move service the task service works through.
        /// </summary>
        InvMoveServiceNew InvMoveService { get; set; }

        /// <summary>
        /// 库存过剩状态
        /// </summary>
        string ExcessStockupStatus { get; set; }

        /// <summary>
        /// Takes a target location id and answers with a bool.
        /// </summary>
        bool HasUnConfirmReplenishment(string toLoc);

        /// <summary>
        /// Overloads accept task options or preview options.
        /// </summary>
        void SetOptions(ReplenishmentTaskOptions options);

        void SetOptions(ReplenishmentPreviewOptions options);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 货位库存排序
        /// </summary>
        /// <param name="skuRep"></param>
        /// <param name="invs"></param>
        /// <returns></returns>
        List<vinventory> Sort(sku_replenishment skuRep,
            List<vinventory> invs,
            wave wave,
            wave_template waveTemplate,
            bool needGroupInv);
#endif

        /// <summary>
        /// 拣货触发预补货
        /// </summary>
        /// <param name="skuLocInvs"></param>
        void PickTriggerPreReplenishment(List<SkuLocVinventory> skuLocInvs);
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 拣货触发预补货
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="skuId"></param>
        /// <param name="locIds"></param>
        void PickTriggerPreReplenishment(string ownerId,string skuId, List<string> locIds);
#endif

        /// <summary>
        /// Looks up pick details by move id.
        /// </summary>
        List<inv_move_pick_detail> GetRepInvMovePicks(string moveId);

        /// <summary>
        /// Returns each inventory row mapped to a list of inventory rows; both lot arguments are
        /// optional and default to null.
        /// </summary>
        Dictionary<vinventory, List<vinventory>> ToStorageRepInvs(
            List<vinventory> vinventories,
            LotAttributeDTO trackingLot = null,
            string[] trackingLotFields = null);

        /// <summary>
        /// 获取shipping_order的库存
        /// </summary>
        /// <param name="skuRep"></param>
        /// <param name="skuRepInvs"></param>
        /// <returns></returns>
        List<vinventory> GetInvs(sku_replenishment skuRep, List<vinventory> skuRepInvs);

        /// <summary>
        /// 搜索补货任务表
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<replenishment> Search(SearchParameters searchParameters);
        /// <summary>
        /// Accepts a batch of task ids in one call.
        /// </summary>
        void ReceiveReplenishmentTask(List<string> ids);

        /// <summary>
        /// 是否整托补货
        /// </summary>
        /// <param name="skuRep"></param>
        /// <param name="repTemplate"></param>
        /// <returns></returns>
        bool IsReplenishmentByLpn(sku_replenishment skuRep,replenishment_template repTemplate);

    }
}
