/*
 * Builds a stock transfer order, its status rows and detail lines, and the pick lines used to
 * allocate its stock. GenerateOrder fills the shared order field first, and every other step reads
 * this.order for its TRANSFER_ID, OWNER_ID and SKU_OWNER_ID. LoadDataInfo or AllocateLoadDataInfo
 * registers the location, SKU, vendor and pack ids that the detail steps look up later through
 * ownerInfo, locData and skuPackService. GenerateDetails splits each entered line over the
 * available stock, recording usage in invUseds and checking it against allInvs at the end.
 * AllocateGeneratePick turns a detail into pick rows and lowers each chosen stock row's available
 * quantity as it goes.
 */
using Microsoft.Extensions.Options;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Inv
{
    /// <summary>
    /// 移库
    /// </summary>
    public partial class InvTransferServiceNew : BaseService, IInvTransferServiceNew
    {
        /// <summary>
        /// Builds one status row per configured step, in the order of ownerInvSettingDetails. Each
        /// step at or below the order's current status is stamped as done by the logged-in user.
        /// For example, with steps 10, 20 and 30 and the order at 20, the first two rows get an
        /// executor and timestamps and the third stays blank.
        /// </summary>
        private List<inv_transfer_status> GenerateStatusByOwnerSetting(owner_inv_setting ownerInvSetting
            , List<owner_inv_setting_list> ownerInvSettingDetails)
        {
            var login = UserSession.UserContext.GetLoginUser();
            var statuses = new List<inv_transfer_status>();
            var warehouseId = CommonMethod.GetWhGid(unity);

            var dictTransferStatus = CommonMethod.GetSysCodeDictonary("TransferStatus", unity);
            foreach (var item in ownerInvSettingDetails)
            {
                var status = new inv_transfer_status();
                status.GUID = Guid.NewGuid().ToString("N");
                status.ORDER_ID = this.order.TRANSFER_ID;
                status.SEQ_NO = item.SEQ_NO;
                status.STATUS = item.EXECUTE_STEP_SC;
                status.STATUS_NAME = item.EXECUTE_STEP_DESCR;

                // The sys-code name is found by the step code's string form. When that key is
                // absent, the name keeps the setting's own description.
                if (dictTransferStatus.ContainsKey(item.EXECUTE_STEP_SC.ToString()))
                {
                    status.STATUS_NAME = dictTransferStatus[item.EXECUTE_STEP_SC.ToString()];
                }
               
                status.WH_ID = warehouseId;
                if (item.EXECUTE_STEP_SC <= order.TRANSFER_STATUS_SC)
                {
                    status.EXECUTE_BY = login.UserID;
                    // Begin and end both get the same moment, because a step already reached
                    // counts as both started and finished.
                    status.EXECUTE_B_DATE = DateTime.Now;
                    status.EXECUTE_E_DATE = DateTime.Now;
                }
                FillService.AutoFillModelData(status);
                statuses.Add(status);
            }

            return statuses;
        }

        /// <summary>
        /// 生成默认状态
        /// </summary>
        /// <returns></returns>
        private List<inv_transfer_status> GenerateStatusByDefault()
        {
            var login = UserSession.UserContext.GetLoginUser();
            var warehouseId = CommonMethod.GetWhGid(unity);
            var statuses = new List<inv_transfer_status>();
            // Takes the public fields of InvTransferStatus and sorts them by their numeric value,
            // so the sequence numbers follow the status order and not the declaration order.
            var fields = typeof(InvTransferStatus).GetFields().OrderBy(o=> Convert.ToInt32(o.GetValue(o.Name))).ToList();
            var dictTransferStatus = CommonMethod.GetSysCodeDictonary("TransferStatus", unity);
            // Sequence numbers start at 10 and rise by 10 only for fields that are kept, giving
            // 10, 20, 30 with no gaps left by skipped fields.
            int seqNO = 10;
            foreach (var field in fields)
            {
                // Fields whose names contain "Part" are left out of the default status list.
                if (!field.Name.Contains("Part"))
                {
                    var status = new inv_transfer_status();
                    status.GUID = Guid.NewGuid().ToString("N");
                    status.ORDER_ID = this.order.TRANSFER_ID;
                    status.SEQ_NO = seqNO;
                    status.STATUS = int.Parse(field.GetValue(field.Name).ToString());
                    // The dictionary indexer throws KeyNotFoundException when a status value has
                    // no TransferStatus sys code. GenerateStatusByOwnerSetting checks for the key
                    // first instead.
                    status.STATUS_NAME = dictTransferStatus[field.GetValue(field.Name).ToString()];
                    status.WH_ID = warehouseId;
                    if (int.Parse(field.GetValue(field.Name).ToString()) <= order.TRANSFER_STATUS_SC)
                    {
                        status.EXECUTE_BY = login.UserID;
                        status.EXECUTE_B_DATE = DateTime.Now;
                        status.EXECUTE_E_DATE = DateTime.Now;
                    }
                    FillService.AutoFillModelData(status);
                    statuses.Add(status);
                    seqNO += 10;
                }
            }
            return statuses;
        }

        private void GenerateOrder(InvTransferEditDTO dto)
        {
            // The DTO is mapped into a new order object that replaces this.order. The id, the New
            // status and the defaults are then applied on top of the mapped values.
            order = WmsAutoMapper.Mapper.Map<InvTransferEditDTO, inv_transfer>(dto);
            order.TRANSFER_ID = GenerateId();
            order.TRANSFER_STATUS_SC = InvTransferStatus.New;
            SetDefault(order);
            order.ConvertNULL(true);
            order.AutoFillModelData(this.unity);
            FillService.AutoFillModelData(order);
            // TRANSFER_DATE is copied from CREATED_DATE only after both fill calls, so it takes
            // whatever value those calls left there.
            order.TRANSFER_DATE = order.CREATED_DATE;
        }

        private string GenerateId()
        {
            // The next number comes from the "INV_TRANSFER" sequence scoped to the current
            // warehouse.
            return NextNumGenService.GetInstance().GenNextNumStr("INV_TRANSFER", CommonMethod.GetWh(unity));
        }

        private void SetDefault(inv_transfer order)
        {
            // Each default is applied only when the field is null or empty, so values supplied by
            // the DTO are kept.
            if (string.IsNullOrEmpty(order.TRANSFER_MODE_SC))
            {
                order.TRANSFER_MODE_SC = "OrderTransfer";
            }
            if (string.IsNullOrEmpty(order.TRANSFER_TYPE_SC))
            {
                order.TRANSFER_TYPE_SC = "Normal";
            }
            if (string.IsNullOrEmpty(order.TRANSFER_REASON_SC))
            {
                order.TRANSFER_REASON_SC = "Normal";
            }
            if (string.IsNullOrEmpty(order.ORDER_FROM_SC))
            {
                order.ORDER_FROM_SC = "FromManual";
            }
            // SKU_OWNER_ID is always overwritten from the owner record, even when the DTO supplied
            // one.
            order.SKU_OWNER_ID = ownerInfo.GetOwner(order.OWNER_ID).SKU_OWNER_ID;
            
        }

        private void SetDefault(inv_transfer_detail detail)
        {
            // A blank target SKU or location falls back to the source value, so a field left
            // unspecified means no change on that side.
            if (string.IsNullOrEmpty(detail.TO_SKU_ID))
            {
                detail.TO_SKU_ID = detail.SKU_ID;
            }
            if (string.IsNullOrEmpty(detail.TO_LOC))
            {
                detail.TO_LOC = detail.FROM_LOC;
            }
            // LPN and case use CommonMethod.CheckIsNull, not string.IsNullOrEmpty, to decide
            // whether to copy the source value.
            if (CommonMethod.CheckIsNull(detail.TO_LPN_ID))
            {
                detail.TO_LPN_ID = detail.FROM_LPN_ID;
            }
            if (CommonMethod.CheckIsNull(detail.TO_CASE_ID))
            {
                detail.TO_CASE_ID = detail.FROM_CASE_ID;
            }

            // Owner ids are always taken from the order, so every line shares the order's owner
            // and SKU owner.
            detail.SKU_OWNER_ID = order.SKU_OWNER_ID;
            detail.OWNER_ID = order.OWNER_ID;

            // 获取SKU的ID和名称时,SKU的货主应该指向单据的SKU所属SKU货主,而非计划货主
            var sku = ownerInfo.GetSku(detail.SKU_OWNER_ID, detail.SKU_ID);
            if (sku != null)
            {
                detail.SKU_NAME = sku.SKU_NAME;
                if (string.IsNullOrEmpty(detail.PACK_ID))
                {
                    detail.PACK_ID = sku.PACK_ID;
                }
            }

            // The target SKU is resolved separately, so TO_SKU_NAME and TO_PACK_ID reflect
            // TO_SKU_ID even when it differs from SKU_ID.
            sku = ownerInfo.GetSku(detail.SKU_OWNER_ID, detail.TO_SKU_ID);
            if (sku != null)
            {
                detail.TO_SKU_NAME = sku.SKU_NAME;
                if (string.IsNullOrEmpty(detail.TO_PACK_ID))
                {
                    detail.TO_PACK_ID = sku.PACK_ID;
                }
            }

            // Unit resolution uses the source PACK_ID only; TO_PACK_ID does not take part.
            if (!string.IsNullOrEmpty(detail.PACK_ID))
            {
                this.skuPackService.Init(detail.PACK_ID);
                // An empty UOM takes the EA pack. UOM_ID is set to the resolved pack's UOM and
                // EA_UOM_ID to the EA pack's UOM.
                var pack = detail.UOM_ID.IsEmpty() ? this.skuPackService.EAPack : this.skuPackService.GetPackByUom(detail.UOM_ID);
                if (pack != null)
                {
                    detail.UOM_ID = pack.UOM_ID;
                    // If the pack has no EA entry, EA_UOM_ID falls back to the resolved pack's own
                    // UOM.
                    detail.EA_UOM_ID = this.skuPackService.EAPack?.UOM_ID ?? pack.UOM_ID;
                    // A pack with no PACK_QTY gives 0.
                    detail.PACK_QTY = pack.PACK_QTY.GetValueOrDefault();
                }
            }
        }

        private void LoadDataInfo(List<InvTransferDetailEditDTO> detailDtos)
        {
            // IsLoadData makes the preload run once per instance. A later call with other DTOs
            // loads nothing more.
            if (this.IsLoadData)
                return;

            // 库位
            List<string> locIds = detailDtos.Select(s => s.FROM_LOC).ToList();
            List<string> toLoc = detailDtos.Select(s => s.TO_LOC).ToList();
            // Union removes duplicates and RemoveNull drops lines without a location. For example,
            // FROM A, B and TO B, null give A, B.
            locIds = locIds.Union(toLoc).ToList().RemoveNull().ToList();
            // sku
            var skuIds = detailDtos.Select(s => s.SKU_ID).RemoveNull().ToArray();
            var toSkuIds = detailDtos.Select(s => s.TO_SKU_ID).RemoveNull().ToArray();
            skuIds = skuIds.Union(toSkuIds).RemoveNull().ToArray();
            //供应商
            var vendosrs = detailDtos.Select(s => s.TO_VENDOR_ID).RemoveNull().ToArray();
            var froms = detailDtos.Select(s => s.FROM_VENDOR_ID).RemoveNull().ToArray();
            vendosrs = vendosrs.Union(froms).RemoveNull().ToArray();
            //鞋型
            var packIds = detailDtos.Select(s => s.PACK_ID).RemoveNull().ToList();
            var toPackIds = detailDtos.Select(s => s.TO_PACK_ID).RemoveNull().ToList();
            packIds = packIds.Union(toPackIds).ToList();

            // 更具条件加载需要的数据
            locData.RegisterIds(locIds);
            // Vendor ids from both sides are registered together, so CheckVendorExist can find the
            // TO_VENDOR_ID of each line later.
            this.parterData.RegisterVendor(vendosrs);
            this.ownerInfo.GetOwner(order.OWNER_ID);
            // 加载sku
            this.ownerInfo.AddSkus(!string.IsNullOrWhiteSpace(order.SKU_OWNER_ID)
                ? order.SKU_OWNER_ID : this.order.OWNER_ID, skuIds);
            // 加载规则
            this.ownerInfo.AddSkuRules(!string.IsNullOrWhiteSpace(order.SKU_OWNER_ID)
                ? order.SKU_OWNER_ID : this.order.OWNER_ID, skuIds);
            //加载鞋型
            this.skuPackService.Register2(packIds);
            // The flag is set only after every registration succeeds. An exception above leaves it
            // false, so the next call tries again.
            IsLoadData = true;
        }

        private void AllocateLoadDataInfo(List<inv_transfer_detail> detail)
        {
            // This shares IsLoadData with LoadDataInfo, so whichever of the two runs first stops
            // the other from running.
            if (this.IsLoadData) return;
            // 库位
            var locIds = detail.Select(s => s.FROM_LOC).ToList();
            var toLocIds = detail.Select(s => s.TO_LOC).ToList();
            locIds = locIds.Union(toLocIds).ToList().RemoveNull().ToList();
            // sku
            var skuIds = detail.Select(s => s.SKU_ID).RemoveNull().ToArray();
            var toSkuIds = detail.Select(s => s.TO_SKU_ID).RemoveNull().ToArray();
            skuIds = skuIds.Union(toSkuIds).ToArray();
            // 更具条件加载需要的数据
            locData.RegisterIds(locIds);
            this.ownerInfo.GetOwner(order.OWNER_ID);
            // 加载sku
            this.ownerInfo.AddSkus(!string.IsNullOrWhiteSpace(order.SKU_OWNER_ID)
                ? order.SKU_OWNER_ID : this.order.OWNER_ID, skuIds);
            // 加载规则
            this.ownerInfo.AddSkuRules(!string.IsNullOrWhiteSpace(order.SKU_OWNER_ID)
                ? order.SKU_OWNER_ID : this.order.OWNER_ID, skuIds);

            // Lot template details are loaded for every template used by the SKU owner's loaded SKUs.
            var lotTemplateIds = this.ownerInfo.GetSkus(!string.IsNullOrWhiteSpace(order.SKU_OWNER_ID)
                ? order.SKU_OWNER_ID : this.order.OWNER_ID).Select(n => n.LOT_TEMPLATE_ID).Distinct().ToArray();
            // Lot template details are needed on the allocation path, which compares lot
            // attributes; the manual-entry preload does not load them.
            this.ownerInfo.AddLotTemplateDetails(lotTemplateIds);

            IsLoadData = true;
        }

        private List<inv_transfer_detail> GenerateDetails(List<InvTransferDetailEditDTO> detailDtos)
        {
            // Line ids continue after the highest stored one. On create GetMaxLineId returns 0, so
            // the first line is 1.
            var lineId = this.GetMaxLineId() + decimal.One;

            var warehouseId = CommonMethod.GetWhGid(unity);
            var resultDetails = new List<inv_transfer_detail>();
            foreach (var dto in detailDtos)
            {
                var detail = WmsAutoMapper.Mapper.Map<InvTransferDetailEditDTO, inv_transfer_detail>(dto);
                this.SetDefault(detail);
                this.SetExpireDate(detail);
                this.CheckSkuExist(detail.SKU_ID);
                this.CheckSkuExist(detail.TO_SKU_ID);
                this.CheckVendorExist(detail.TO_VENDOR_ID);

                detail.WH_ID = warehouseId;
                detail.TRANSFER_ID = order.TRANSFER_ID;
                detail.TRANSFER_STATUS_SC = InvTransferStatus.New;
                // A rotation rule id is looked up only when Options.IsAllocateInvByRotationRuleId
                // is on; otherwise stock is selected with an empty rule id.
                var rotationRuleId = Options.IsAllocateInvByRotationRuleId ? this.GetRotationRuleId(detail) : string.Empty;
                // lineId is passed by ref, so numbering keeps rising across all DTOs even when one
                // DTO becomes several lines.
                var details = this.GenerateDetailsByInv(detail, rotationRuleId, ref lineId);
                // Each DTO's lines go to DeductionsInvQty before the next DTO is split, so later
                // DTOs are built against stock already reduced by earlier ones.
                this.DeductionsInvQty(details);
                resultDetails.AddRange(details);
            }
            // The stock-total check runs once, after all DTOs. invUseds is reset only when it
            // passes; a throw leaves it unchanged.
            CompareTransQtyWithInvQty();
            this.invUseds = new Dictionary<string, decimal>();
            return resultDetails;
        }

        private List<inv_transfer_detail> GenerateDetailsNotCheckInv(List<InvTransferDetailEditDTO> detailDtos)
        {
            // This variant makes exactly one line per DTO, with no stock lookup, split or quantity
            // check.
            var lineId = this.GetMaxLineId() + decimal.One;

            var warehouseId = CommonMethod.GetWhGid(unity);
            var resultDetails = new List<inv_transfer_detail>();
            foreach (var dto in detailDtos)
            {
                var detail = WmsAutoMapper.Mapper.Map<InvTransferDetailEditDTO, inv_transfer_detail>(dto);
                this.SetDefault(detail);
                this.SetExpireDate(detail);
                this.CheckSkuExist(detail.SKU_ID);
                this.CheckSkuExist(detail.TO_SKU_ID);
                this.CheckVendorExist(detail.TO_VENDOR_ID);
                detail.WH_ID = warehouseId;
                detail.TRANSFER_ID = order.TRANSFER_ID;
                detail.TRANSFER_STATUS_SC = InvTransferStatus.New;
                // The post-increment gives the current id to this line, then advances it for the
                // next one.
                detail.LINE_ID = lineId++;
                FillService.AutoFillModelData(detail);
                detail.ConvertNULL(false);
                resultDetails.Add(detail);
            }

            return resultDetails;
        }

        private void CompareTransQtyWithInvQty()
        {
            // Every quantity in invUseds must have a matching key in allInvs and must not exceed
            // the sum of that key's AVAILABLE_QTY; Sum skips null quantities. For example, 15 used
            // against rows of 10 and 8 passes, and 20 fails. An empty invUseds passes.
            var res = invUseds.All(x => allInvs.ContainsKey(x.Key) && x.Value <= allInvs[x.Key].Sum(c => c.AVAILABLE_QTY));
            if (!res)
                throw new BusinessException(C.R("创建明细失败,可用库存不足"));
        }

        private string GetRotationRuleId(inv_transfer_detail detail)
        {
            // The SKU rule's rotation rule wins; the SKU owner's rule is the fallback, and the
            // result may still be null or empty.
            var skuRuleId = this.ownerInfo.GetSkuRule(detail.SKU_OWNER_ID, detail.SKU_ID)?.ROTATION_RULE_ID;
            if (string.IsNullOrEmpty(skuRuleId))
            {
                skuRuleId = this.ownerInfo.GetOwner(detail.SKU_OWNER_ID)?.ROTATION_RULE_ID;
            }
            return skuRuleId;
        }

        private void SetToEmptyFields(inv_transfer_detail detail)
        {
            // With no configured fields this is a no-op. Otherwise every name is validated before
            // any field is cleared.
            if (Options.ToEmptyLotFields.IsEmpty())
                return;
            this.ChekIsLotField();
            detail.Clear(options.ToEmptyLotFields);
        }

        private void ChekIsLotField()
        {
            // A valid name is "TO_" followed by a LotAttributeDTO property name. Any other name
            // throws before anything is cleared.
            var lotFields = typeof(LotAttributeDTO).GetProperties().Select(s => "TO_" + s.Name).ToList();
            if (Options.ToEmptyLotFields.Any(a => !lotFields.Contains(a)))
                throw new BusinessException(C.R("InvTransferServiceNew_00001"));
        }

        private decimal GetMaxLineId()
        {
            // When the order has no stored lines, FirstOrDefault gives 0, the same as on create.
            return isCreate ? decimal.Zero : (this.repo.GetQueryableByQuery<inv_transfer_detail>(q => q.TRANSFER_ID == this.order.TRANSFER_ID, false)
             .Select(n => n.LINE_ID).OrderByDescending(n => n).FirstOrDefault());
        }

        /// <summary>
        /// 设置失效日期: a line with a target produce date and no target expire date gets the produce date plus the
        /// shelf-life days of the SKU rule (as receiving sets EXPIRE_DATE from PRODUCE_DATE).
        /// </summary>
        private void SetExpireDate(inv_transfer_detail detail)
        {
            // DateTime.MinValue counts as unset on both dates, so only a real produce date paired
            // with a missing expire date goes on.
            if (detail.TO_PRODUCE_DATE == null || detail.TO_PRODUCE_DATE == DateTime.MinValue || (detail.TO_EXPIRE_DATE != null && detail.TO_EXPIRE_DATE != DateTime.MinValue))
                return;
            // The shelf life comes from the target SKU's rule when TO_SKU_ID is set, and otherwise
            // from the source SKU's rule.
            var shelfLifeDays = ownerInfo.GetSkuRule(detail.SKU_OWNER_ID, string.IsNullOrEmpty(detail.TO_SKU_ID) ? detail.SKU_ID : detail.TO_SKU_ID)?.SHELF_LIFE_DAYS;
            // A null, zero or negative shelf life leaves the expire date blank, since a lifted
            // comparison with null is false.
            if (shelfLifeDays > 0)
                detail.TO_EXPIRE_DATE = detail.TO_PRODUCE_DATE.Value.AddDays((double)shelfLifeDays.Value);
        }

        /// <summary>
        /// One entered line split over the stock it may take (GetAllocateInvs, in the rotation rule's order): a line per
        /// stock row with that row's lot, location, LPN and case as FROM_ values and the quantity taken from it, numbered on from lineId.
        /// </summary>
        private List<inv_transfer_detail> GenerateDetailsByInv(inv_transfer_detail detail, string rotationRuleId, ref decimal lineId)
        {
            // The candidate stock must exist and must cover the line's quantity before the split
            // starts.
            var invs = this.GetAllocateInvs(detail, rotationRuleId);
            this.CheckHasInvs(invs);
            this.CheckInvEnough(invs, detail);
            var needQty = detail.TRANSFER_QTY.GetValueOrDefault();
            var details = new List<inv_transfer_detail>();
            foreach (var inv in this.CustomerProcessInvsByStrage(invs, detail))
            {
                // Each stock row gives the smaller of what is still needed and what it has. For
                // example, needing 25 from rows of 10, 0 and 20 gives lines of 10 and 15 and skips
                // the empty row.
                var qty = Math.Min(needQty, inv.AVAILABLE_QTY.GetValueOrDefault());
                if (qty <= 0)
                    continue;
                // Each new line starts as a copy of the entered line, so it inherits all TO_
                // values. Only the FROM_ keys and the quantity are replaced.
                var line = detail.MapData<inv_transfer_detail, inv_transfer_detail>(new inv_transfer_detail(), NotNullUpdate: false);
                line.FROM_LOT = inv.LOT;
                line.FROM_KEY_LOT = inv.KEY_LOT;
                line.FROM_LOC = inv.LOC;
                line.FROM_LPN_ID = inv.LPN_ID;
                line.FROM_CASE_ID = inv.CASE_ID;
                line.TRANSFER_QTY = qty;
                line.LINE_ID = lineId++;
                details.Add(line);
                needQty -= qty;
                // The loop stops once the need is exactly met, so later rows give no lines.
                if (needQty == decimal.Zero)
                    break;
            }
            return details;
        }

        /// <summary>
        /// With Options.CustomerProcessInvsByAllocateStrategyId set (a customer's transfer), the candidate stock in the
        /// order of that allocation strategy (OutboundFunction.AllocateStrategyCustomizedProcess); else as it is.
        /// </summary>
        private List<vinventory> CustomerProcessInvsByStrage(List<vinventory> invs, inv_transfer_detail detail)
        {
            if (string.IsNullOrEmpty(Options.CustomerProcessInvsByAllocateStrategyId))
                return invs;
            // OutboundFunction is resolved from the container on every call. The quantity passed
            // is GetCanAllocateQty for the detail, not its raw TRANSFER_QTY.
            return unity.Resolve<SCM.WMS7.Service.Outbound.OutboundFunction>().AllocateStrategyCustomizedProcess(invs, Options.CustomerProcessInvsByAllocateStrategyId, unity,
                new SCM.WMS7.Service.Setting.AllocateRule.AllocateInvOptions { OrderId = detail.TRANSFER_ID, LineId = detail.LINE_ID, Qty = this.GetCanAllocateQty(detail) });
        }

        /// <summary>
        /// The line must change the stock: the same location, LPN and case with the same lot attributes on the FROM_ and
        /// TO_ side is refused (Inv_000223, as InvTransferService.AddComplatedDetails refuses it).
        /// </summary>
        private void CheckLotDiffer(inv_transfer_detail detail)
        {
            // All three location keys and the lot attributes must match for the refusal; a change
            // in any one lets the line through.
            if (detail.FROM_LOC == detail.TO_LOC && detail.FROM_LPN_ID == detail.TO_LPN_ID && detail.FROM_CASE_ID == detail.TO_CASE_ID
                && invFunction.CheckFromAndToValue(detail, detail, "FROM_", "TO_"))
            {
                throw new BusinessException(C.R("Inv_000223"));
            }
        }

        /// <summary>
        /// Same rule lookup as GetRotationRuleId: the SKU rule first, then the SKU owner.
        /// </summary>
        private List<inv_transfer_pick_detail> AllocateGeneratePick(inv_transfer_detail detail)
        {
            this.CheckSkuEnable(detail);
            var ruleId = ownerInfo.GetSkuRule(detail.SKU_OWNER_ID, detail.SKU_ID)?.ROTATION_RULE_ID;
            if (string.IsNullOrEmpty(ruleId))
            {
                ruleId = this.ownerInfo.GetOwner(detail.SKU_OWNER_ID)?.ROTATION_RULE_ID;
            }
            var invs = this.GetAllocateInvs(detail, ruleId);
            // With part allocation allowed and no stock, an empty list comes back before
            // CheckHasInvs can throw.
            if (StringHelper.IsEmpty(invs) && Options.IsAllowedPartAllocate)
                return new List<inv_transfer_pick_detail>();
            this.CheckHasInvs(invs);
            this.CheckInvEnough(invs, detail);
            invs = this.CustomerProcessInvsByStrage(invs, detail);
            decimal needAllocateQty = this.GetCanAllocateQty(detail);

            var pickDetails = new List<inv_transfer_pick_detail>();
            foreach (var inv in invs)
            {
                // Rows already used up, possibly by an earlier detail through the decrement below,
                // are skipped.
                if (inv.AVAILABLE_QTY.GetValueOrDefault() <= 0)
                    continue;

                var pickDetail = CommonMethod.MapData(detail, new inv_transfer_pick_detail(), null, "FROM_");
                pickDetail.GUID = CommonMethod.GenerateGUID();
                pickDetail.TRANSFER_STATUS_SC = InvTransferStatus.New;
                pickDetail.LOT = inv.LOT;
                pickDetail.KEY_LOT = inv.KEY_LOT;
                pickDetail.LOC = inv.LOC;
                pickDetail.LPN_ID = inv.LPN_ID;
                pickDetail.CASE_ID = inv.CASE_ID;
                // Target lots are left empty on the pick.
                pickDetail.TO_KEY_LOT = string.Empty;
                pickDetail.TO_LOT = string.Empty;
                pickDetail.PACK_ID = detail.TO_PACK_ID;

                var qty = Math.Min(needAllocateQty, inv.AVAILABLE_QTY.GetValueOrDefault());
                pickDetail.TRANSFER_QTY = qty;
                // A TO_LOC already present is kept. Otherwise LOC is set to the stock row's
                // location and that value also becomes TO_LOC, so the pick stays in place.
                pickDetail.TO_LOC = pickDetail.TO_LOC ?? (pickDetail.LOC = inv.LOC);
                if (pickDetail.TO_LPN_ID.IsNullOrEmpty())
                {
                    pickDetail.TO_LPN_ID = inv.LPN_ID;
                }
                if (pickDetail.TO_CASE_ID.IsNullOrEmpty())
                {
                    pickDetail.TO_CASE_ID = inv.CASE_ID;
                }
                // The stock row's own AVAILABLE_QTY is lowered, so anything holding the same row
                // object sees the reduced quantity.
                inv.AVAILABLE_QTY = CommonMethod.GetDecReduce(inv.AVAILABLE_QTY, qty);
               
                pickDetail.ConvertNULL(true);
                FillService.AutoFillModelData(pickDetail);

                pickDetails.Add(pickDetail);

                needAllocateQty = needAllocateQty - qty;

                if (needAllocateQty == decimal.Zero)
                    break;
            }

            // The pick rows are passed to unitofWork.Insert before they are returned, so callers
            // get rows already handed for insert.
            this.unitofWork.Insert(pickDetails);

            return pickDetails;
        }
    }
}
