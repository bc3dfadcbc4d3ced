/*
 * Declares a replenishment task service that keeps state between calls: a template set through
 * Init, settable inventory and replenishment lists, a rotation rule id, an LPN flag and options.
 * Preview requests come from GenerateRepPreView for one sku_replenishment, GeneratePre turns a
 * list of them into preview DTOs, and DisposeInv takes those previews with optional inventory.
 * Template has no setter here, so a caller holding this interface sets it only through an Init
 * overload.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inv;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;


namespace SCM.WMS7.Service.IService
{
    public interface IReplenishmentTaskService
    {
        List<vinventory> InvMoveInvs { get; set; }
        replenishment_template Template { get; }
        void Init(string templateId);
        /// <summary>
        /// waveId defaults to null and isExcludeInv to default of bool?, which is null rather than
        /// false.
        /// </summary>
        void Init(replenishment_template template, string waveId = null, bool? isExcludeInv = default);
        IEnumerable<ReplenishmentPreViewRequestDTO> GenerateRepPreView(sku_replenishment skuRep, ReplenishmentPreViewRequest request);
        /// <summary>
        /// diffLotFields defaults to null when the caller passes no lot field names.
        /// </summary>
        List<ReplenishmentPreViewDTO> GeneratePre(List<ReplenishmentPreViewRequestDTO> repRequest, List<string> diffLotFields = null);
        void DisposeInv(List<ReplenishmentPreViewDTO> repPres, List<vinventory> invs = null);
        List<replenishment> Replenishments { get; set; }
        /// <summary>
        /// ReplenishmentIds has only a getter, while Replenishments can also be replaced by the
        /// caller.
        /// </summary>
        List<string> ReplenishmentIds { get; }
        string RotationRuleId { get; set; }
        bool AllowLpnPartAvailable { get; set; }

        InvMoveServiceNew InvMoveService { get; set; }

        /// <summary>
        /// 超储补货状态 P 待补货 F 不补货
        /// </summary>
        string ExcessStockupStatus { get; set; }
        bool HasUnConfirmReplenishment(string toLoc);
        /// <summary>
        /// The two SetOptions overloads are chosen by the static type of the argument: task options
        /// or preview options.
        /// </summary>
        void SetOptions(ReplenishmentTaskOptions options);
        void SetOptions(ReplenishmentPreviewOptions options);
        List<vinventory> Sort(sku_replenishment skuRep, List<vinventory> invs, wave wave, wave_template waveTemplate, bool needGroupInv);
        void PickTriggerPreReplenishment(List<SkuLocVinventory> skuLocInvs);
        /// <summary>
        /// This overload takes owner, SKU and location ids directly instead of SkuLocVinventory
        /// items.
        /// </summary>
        void PickTriggerPreReplenishment(string ownerId, string skuId, List<string> locIds);
        List<inv_move_pick_detail> GetRepInvMovePicks(string moveId);

        /// <summary>
        /// 转化成入库可接收补货盘点数据
        /// </summary>
        /// <param name="vinventories"></param>
        /// <returns></returns>
        Dictionary<vinventory, List<vinventory>> ToStorageRepInvs(List<vinventory> vinventories, LotAttributeDTO trackingLot = null, string[] trackingLotFields = null);
        List<vinventory> GetInvs(sku_replenishment skuRep, List<vinventory> skuRepInvs);
        List<replenishment> Search(SearchParameters searchParameters);
        void ReceiveReplenishmentTask(List<string> ids);
        bool IsReplenishmentByLpn(sku_replenishment skuRep, replenishment_template repTemplate);
    }
}
