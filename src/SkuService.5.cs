/*
 * Manages a product's replenishment lines, putaway locations, rule lookups and product-vendor
 * links through the shared _crud repository and _unitofWork. Creating or editing a replenishment
 * line runs one fixed chain: required fields, Init storing owner and SKU ids in instance fields,
 * existence checks, defaults and pack conversion, then quantity, duplicate, usage, location and
 * reference-table checks, any of which throws BusinessException before anything is written. Writes
 * finish with Commit(true), and some then clear cached sku or sku_replenishment data. Because
 * _ownerId, _skuId, _lineId and Owner are instance fields, each check reads the state that earlier
 * steps of the same call stored.
 */
using AutoMapper;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Data;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.EDMX;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Extensions;
using Quantum.FrameWorkCore.Logging;
using Quantum.FrameWorkCore.Logging.Console;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.ValidateLogic;
using System;
using System.Collections.Generic;
using System.Linq;


namespace SCM.WMS7.Service
{
    public partial class SkuService : BaseService, SCM.WMS7.Service.IService.ISkuService
    {
        #region 补货设置

        /// <summary>
        /// 创建备货设置
        /// </summary>
        /// <param name="skuRepDto"></param>
        public void CreateSkuReplenishment(SkuReplenishmentEditDTO skuRepDto)
        {
            if (skuRepDto == null)
            {
                // A null DTO fails at once, before LINE_ID is reset or any check reads its fields.
                throw new ArgumentNullException("skuRepDto");
            }
            //创建
            skuRepDto.LINE_ID = 0;
            // CheckRequired runs before Init so that blank owner or SKU ids are rejected before
            // they are stored in the instance fields.
            this.CheckRequired(skuRepDto);
            this.Init(skuRepDto.OWNER_ID, skuRepDto.SKU_ID);
            // Must follow Init, because its error message reports the stored _ownerId and _skuId,
            // and must precede SetSkuRepDefault, which reads Sku.PACK_ID.
            this.CheckSkuExists();
            SetSkuRepDefault(skuRepDto);
            // Runs after SetSkuRepDefault, so the min/max comparison sees the quantities after
            // pack conversion.
            this.CheckMinMaxLimit(skuRepDto);
            // With LINE_ID reset to 0 above, the x.LINE_ID != skuRepDto.LINE_ID filter in the
            // duplicate check compares against every stored line, because new lines are numbered
            // from the current highest plus one.
            this.CheckSkuRepDuplcate(skuRepDto);
            this.CheckLocUsage(skuRepDto);
            this.CheckLocGroup(skuRepDto);
            this.CheckLoc(skuRepDto);
            this.CheckRotationExist(skuRepDto);
            this.CheckAllocateStrategyExist(skuRepDto);
            this.CheckConstraintExist(skuRepDto);
            var newSkuRep = new sku_replenishment();

            //生成LINE_ID
            var lineId = _crud.GetQueryableByQuery<sku_replenishment>(n => n.OWNER_ID == skuRepDto.OWNER_ID && n.SKU_ID == skuRepDto.SKU_ID, false).OrderByDescending(n => n.LINE_ID).Select(n => n.LINE_ID).FirstOrDefault();
            lineId += 1;
            // The number is written to the DTO before mapping, so the DTO-to-entity map can carry
            // it onto the new row.
            skuRepDto.LINE_ID = lineId;
            WmsAutoMapper.Mapper.Map<SkuReplenishmentEditDTO, sku_replenishment>(skuRepDto, newSkuRep);
            AutoFillModelData(newSkuRep);
            this._crud.Insert<sku_replenishment>(newSkuRep);
            // The row is inserted and committed only after every check has passed, so a failed
            // check leaves the table unchanged.
            this._unitofWork.Commit(true);
        }


        /// <summary>
        ///修改补货设置
        /// </summary>
        /// <param name="skuRepDto"></param>
        public void EditSkuReplenishment(SkuReplenishmentEditDTO skuRepDto)
        {
            if (skuRepDto == null)
            {
                throw new ArgumentNullException("skuRepDto");
            }
            //修改
            this.CheckRequired(skuRepDto);
            this.Init(skuRepDto.OWNER_ID, skuRepDto.SKU_ID);
            // _lineId is set after Init and before CheckSkuRepExists, whose error message reports
            // it alongside the owner and SKU.
            this._lineId = skuRepDto.LINE_ID;
            this.CheckSkuExists();
            this.CheckSkuRepExists(skuRepDto);
            SetSkuRepDefault(skuRepDto);
            this.CheckMinMaxLimit(skuRepDto);
            // Here LINE_ID is the edited line's own number, so the duplicate check skips that row
            // and compares only against the product's other lines.
            this.CheckSkuRepDuplcate(skuRepDto);
            this.CheckLocUsage(skuRepDto);
            this.CheckLocGroup(skuRepDto);
            this.CheckLoc(skuRepDto);
            this.CheckRotationExist(skuRepDto);
            this.CheckAllocateStrategyExist(skuRepDto);
            this.CheckConstraintExist(skuRepDto);
            this.SkuRep.Extend(skuRepDto, string.Empty, true);
            AutoFillModelData(this.SkuRep);
            // The stored row (SkuRep) is updated in place with the DTO values merged by Extend; no
            // new row or line number is created.
            this._crud.Update<sku_replenishment>(this.SkuRep);
            this._unitofWork.Commit(true);
        }

        /// <summary>
        ///设置默认
        /// </summary>
        /// <param name="skuRepDto"></param>
        private void SetSkuRepDefault(SkuReplenishmentEditDTO skuRepDto)
        {
            // A blank unit id falls back to "1", which is then the unit looked up in the pack
            // below.
            if (string.IsNullOrEmpty(skuRepDto.TOP_BOTTON_BOUND_UOM_ID))
            {
                skuRepDto.TOP_BOTTON_BOUND_UOM_ID = "1";
            }
            if (string.IsNullOrEmpty(skuRepDto.REPLENISHMEN_LEVEL))
            {
                skuRepDto.REPLENISHMEN_LEVEL = EnumExtensions.Ordinal(SkuReplenishmenLevel.Sku).ToString();
            }

            // When no pack is given, the product's own PACK_ID is used. Sku must already be
            // loaded, so CheckSkuExists has to run first.
            if (string.IsNullOrEmpty(skuRepDto.PACK_ID))
            {
                skuRepDto.PACK_ID = Sku.PACK_ID;
            }

            if (string.IsNullOrEmpty(skuRepDto.PACK_ID))
            {
                // With no pack on the line or the product, the quantities stay as entered, without
                // conversion.
                return;
            }

            this._skuPackService.Init(skuRepDto.PACK_ID);
            var skuPackDetail = this._skuPackService.GetPack(skuRepDto.TOP_BOTTON_BOUND_UOM_ID, true);
            if ((skuPackDetail != null) && (skuPackDetail.PACK_QTY > 0))
            {
                // Quantities entered in pack units become base quantities. For example, PACK_QTY
                // 12 with LOC_MIN_QTY 2 and LOC_MAX_QTY 10 gives 24 and 120. A missing pack detail
                // or a PACK_QTY of 0 or less leaves them unchanged.
                skuRepDto.LOC_MIN_QTY = CommonMethod.GetDecValue(skuPackDetail.PACK_QTY) * skuRepDto.LOC_MIN_QTY;
                skuRepDto.LOC_MAX_QTY = CommonMethod.GetDecValue(skuPackDetail.PACK_QTY) * skuRepDto.LOC_MAX_QTY;
            }
        }

        //检查约束，使用与否
        private void CheckConstraintExist(SkuReplenishmentEditDTO skuRepDto)
        {
            if (!string.IsNullOrEmpty(skuRepDto.CONSTRAINT_ID))
            {
                // An empty CONSTRAINT_ID skips the check. A non-empty one must match a row in
                // constraints.
                if (!_crud.GetQueryableByQuery<constraints>(n => n.CONSTRAINT_ID == skuRepDto.CONSTRAINT_ID, false).Any())
                {
                    throw new BusinessException(C.R("CONSTRAINT_ID") + skuRepDto.CONSTRAINT_ID + C.R("Outbound_000393"));
                }
            }
        }

        //检查ALLOCATE_STRATEGY_ID,是否存在，使用与否
        private void CheckAllocateStrategyExist(SkuReplenishmentEditDTO skuRepDto)
        {
            if (!string.IsNullOrEmpty(skuRepDto.ALLOCATE_STRATEGY_ID))
            {
                // ALLOCATE_STRATEGY_ID is optional. When it is set, it must exist in
                // allocate_strategy.
                if (!_crud.GetQueryableByQuery<allocate_strategy>(f => f.ALLOCATE_STRATEGY_ID == skuRepDto.ALLOCATE_STRATEGY_ID, false).Any())
                {
                    throw new BusinessException(C.R("ALLOCATE_STRATEGY_ID") + skuRepDto.ALLOCATE_STRATEGY_ID + C.R("Outbound_000393"));
                }
            }
        }

        //检查旋转规则，使用与否
        private void CheckRotationExist(SkuReplenishmentEditDTO skuRepDto)
        {
            if (!string.IsNullOrEmpty(skuRepDto.ROTATION_RULE_ID))
            {
                // ROTATION_RULE_ID is optional. When it is set, it must exist in rotation_rule.
                if (!_crud.GetQueryableByQuery<SCM.WMS7.Model.Models.rotation_rule>(n => n.ROTATION_RULE_ID == skuRepDto.ROTATION_RULE_ID, false).Any())
                {
                    throw new BusinessException(C.R("SkuManage_000733") + skuRepDto.ROTATION_RULE_ID + C.R("Outbound_000393"));
                }
            }
        }

        /// <summary>
        /// Checks that the target location exists and that its usage code equals TO_LOC_USAGE. LOC
        /// is never empty here, because CheckRequired rejects a blank LOC.
        /// </summary>
        private void CheckLoc(SkuReplenishmentEditDTO skuRepDto)
        {
            this._locInfo.Register(skuRepDto.LOC);
            var locInfo = this._locInfo.GetLocation();
            if (locInfo == null)
            {
                throw new BusinessException(string.Format(C.R("SkuManage_000740"), C.R("LOC"), skuRepDto.LOC));
            }

            if (locInfo.LOC_USAGE_SC != skuRepDto.TO_LOC_USAGE)
            {
                var locUsageData = new SCM.WMS7.Service.Common.SysCodeSetting(SysCodeSetting.LOCATION_USAGE);
                // The message shows both usage codes by display name, looked up through
                // SysCodeSetting, rather than as raw codes.
                throw new BusinessException(string.Format(C.R("SkuManage_000741"), C.R("LOC"), skuRepDto.LOC, C.R("LOC_USAGE_SC"), locUsageData.GetDetailName(locInfo.LOC_USAGE_SC), C.R("TO_LOC_USAGE"), locUsageData.GetDetailName(skuRepDto.TO_LOC_USAGE)));
            }
        }

        //检查库位分组
        private void CheckLocGroup(SkuReplenishmentEditDTO skuRepDto)
        {
            if (!string.IsNullOrEmpty(skuRepDto.LOC_GROUP))
            {
                // A given LOC_GROUP must occur on at least one location whose usage equals
                // TO_LOC_USAGE. An empty group skips the query.
                if (!_crud.GetQueryableByQuery<location>(n => n.LOC_USAGE_SC == skuRepDto.TO_LOC_USAGE && n.LOC_GROUP == skuRepDto.LOC_GROUP, false).Any())
                {
                    var locUsageData = new SCM.WMS7.Service.Common.SysCodeSetting(SysCodeSetting.LOCATION_USAGE);
                    throw new BusinessException(string.Format(C.R("SkuManage_000742"), C.R("TO_LOC_USAGE"), locUsageData.GetDetailName(skuRepDto.TO_LOC_USAGE), C.R("LOC_GROUP"), skuRepDto.LOC_GROUP));
                }
            }
        }

        private void CheckLocUsage(SkuReplenishmentEditDTO skuRepDto)
        {
            var locUsageData = new SCM.WMS7.Service.Common.SysCodeSetting(SysCodeSetting.LOCATION_USAGE);
            //检查使用类型
            if (skuRepDto.FROM_LOC_USAGE == skuRepDto.TO_LOC_USAGE)
            {
                throw new BusinessException(string.Format(C.R("SkuManage_000743"), C.R("FROM_LOC_USAGE"), locUsageData.GetDetailName(skuRepDto.FROM_LOC_USAGE), C.R("TO_LOC_USAGE"), locUsageData.GetDetailName(skuRepDto.TO_LOC_USAGE)));
            }

            if (locUsageData.HasDetail(skuRepDto.FROM_LOC_USAGE))
            {
                throw new BusinessException(string.Format(C.R("SkuManage_000740"), C.R("FROM_LOC_USAGE"), skuRepDto.FROM_LOC_USAGE));
            }
            if (locUsageData.HasDetail(skuRepDto.TO_LOC_USAGE))
            {
                throw new BusinessException(string.Format(C.R("SkuManage_000740"), C.R("TO_LOC_USAGE"), skuRepDto.TO_LOC_USAGE));
            }
        }

        /// <summary>
        /// 检查数量上下限
        /// </summary>
        /// <param name="skuRepDto"></param>
        private void CheckMinMaxLimit(SkuReplenishmentEditDTO skuRepDto)
        {
            // Equal bounds pass; only a minimum above the maximum is rejected. Both are already
            // non-negative from CheckRequired.
            if (skuRepDto.LOC_MIN_QTY > skuRepDto.LOC_MAX_QTY)
            {
                throw new BusinessException(C.R("SkuManage_000735"));
            }
        }

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="skuId"></param>
        public void Init(string ownerId, string skuId)
        {
            // Only stores the ids; the later checks read these fields instead of the DTO.
            this._ownerId = ownerId;
            this._skuId = skuId;
        }

        /// <summary>
        /// 校验数据
        /// </summary>
        /// <param name="skuRepDto"></param>
        private void CheckRequired(SkuReplenishmentEditDTO skuRepDto)
        {
            // Each required text field is tested with IsNullOrEmpty, so null and "" fail alike. A
            // whitespace-only value passes this check.
            if (string.IsNullOrEmpty(skuRepDto.OWNER_ID))
            {
                throw new BusinessException(string.Format(C.R("SkuManage_000745"), C.R("OWNER_ID"), skuRepDto.OWNER_ID));
            }
            if (string.IsNullOrEmpty(skuRepDto.SKU_ID))
            {
                throw new BusinessException(string.Format(C.R("SkuManage_000745"), C.R("SKU_ID"), skuRepDto.SKU_ID));
            }
            if (string.IsNullOrEmpty(skuRepDto.FROM_LOC_USAGE))
            {
                throw new BusinessException(string.Format(C.R("SkuManage_000745"), C.R("FROM_LOC_USAGE"), skuRepDto.FROM_LOC_USAGE));
            }
            if (string.IsNullOrEmpty(skuRepDto.TO_LOC_USAGE))
            {
                throw new BusinessException(string.Format(C.R("SkuManage_000745"), C.R("TO_LOC_USAGE"), skuRepDto.TO_LOC_USAGE));
            }
            if (string.IsNullOrEmpty(skuRepDto.LOC))
            {

                throw new BusinessException(string.Format(C.R("SkuManage_000745"), C.R("LOC"), skuRepDto.LOC));
            }
            // Zero quantities are allowed; only negative values are rejected.
            if (skuRepDto.LOC_MIN_QTY < 0)
            {
                throw new BusinessException(string.Format(C.R("SkuManage_000746"), C.R("LOC_MIN_QTY"), skuRepDto.LOC_MIN_QTY));
            }
            if (skuRepDto.LOC_MAX_QTY < 0)
            {
                throw new BusinessException(string.Format(C.R("SkuManage_000746"), C.R("LOC_MAX_QTY"), skuRepDto.LOC_MAX_QTY));
            }
        }

        private void CheckSkuExists()
        {
            // Sku is read after Init has stored the owner and SKU ids; a null result stops both
            // create and edit.
            if (this.Sku == null)
            {
                throw new BusinessException(string.Format(C.R("SkuManage_000747"), C.R("OWNER_ID"), this._ownerId, C.R("SKU_ID"), this._skuId));
            }
        }

        private void CheckSkuRepExists(SkuReplenishmentEditDTO skuRepDto)
        {
            // Only the edit path calls this check. The create path never reads SkuRep.
            if (this.SkuRep == null)
            {
                throw new BusinessException(string.Format(C.R("SkuManage_000748"), C.R("OWNER_ID"), this._ownerId, C.R("SKU_ID"), this._skuId, C.R("LINE_ID"), this._lineId));
            }
        }

        // Same duplicate rule as the import (SaveSkuReplenishment): another line of the owner, SKU
        // and from/to usage with the same LOC (or, both without LOC, the same LOC_GROUP).
        private void CheckSkuRepDuplcate(SkuReplenishmentEditDTO skuRepDto)
        {
            // Loads the owner and SKU's other lines that have the same from and to usage,
            // excluding the line with the DTO's LINE_ID.
            var sameUsageSkuRep = _crud.GetByQuery<sku_replenishment>(x => x.OWNER_ID == skuRepDto.OWNER_ID && x.SKU_ID == skuRepDto.SKU_ID &&
                x.FROM_LOC_USAGE == skuRepDto.FROM_LOC_USAGE && x.TO_LOC_USAGE == skuRepDto.TO_LOC_USAGE && x.LINE_ID != skuRepDto.LINE_ID);
            // Rejects the line when another line has the same LOC, or when both this line and
            // another line have an empty LOC.
            if ((string.IsNullOrEmpty(skuRepDto.LOC) && sameUsageSkuRep.Any(n => string.IsNullOrEmpty(n.LOC))) || sameUsageSkuRep.Any(n => n.LOC == skuRepDto.LOC))
            {
                throw new BusinessException(C.R("SkuManage_000737"));
            }
            // Applies only when this line has no LOC. It then rejects the line when another line
            // has the same LOC_GROUP, or when both this line and another line have an empty
            // LOC_GROUP. The stored line's LOC is not tested here.
            if (string.IsNullOrEmpty(skuRepDto.LOC) && ((string.IsNullOrEmpty(skuRepDto.LOC_GROUP) && sameUsageSkuRep.Any(n => string.IsNullOrEmpty(n.LOC_GROUP))) || sameUsageSkuRep.Any(n => n.LOC_GROUP == skuRepDto.LOC_GROUP)))
            {
                throw new BusinessException(C.R("SkuManage_000738"));
            }
        }

        /// <summary>
        /// The product's location record (LAST_PT_LOC, the last putaway location, among its fields)
        /// in the warehouse of WhConfigDto.
        /// </summary>
        public sku_loc GetLastPtLoc(string ownerid, string skuid, SCM.RoleManage.DTO.WHConfigQueryDTO WhConfigDto)
        {
            // The repository is resolved from the container returned for WhConfigDto, not from
            // this service's _crud. The row is looked up by owner id and then SKU id.
            return SCM.WMS7.Service.Tools.UnityTool.GetUnityContainer(ref WhConfigDto).Resolve<CrudRepositoryBase>().GetByID<sku_loc>(ownerid, skuid);
        }

        /// <summary>
        /// Writes only the fields named in fieldlist (comma-separated) from skuDto to the owner's
        /// product id; the other columns keep their stored values.
        /// </summary>
        public List<SyncResult> SaveEditFields(SkuEditDTO skuDto, string id, string fieldlist)
        {
            var skuModel = _crud.GetByID<sku>(skuDto.OWNER_ID, id);
            if (skuModel == null)
            {
                // A missing product yields one "N" result keyed by the id, without throwing.
                return new List<SyncResult> { new SyncResult { IS_OK = "N", DATA_ID = id, ERROR_MSG = C.R("数据不存在或已删除") } };
            }
            // The list is split on commas, blank entries are dropped and names are trimmed. For
            // example, "SKU_NAME, ,PACK_ID" yields SKU_NAME and PACK_ID.
            foreach (var field in fieldlist.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(f => f.Trim()))
            {
                var dtoProperty = typeof(SkuEditDTO).GetProperty(field);
                // GetProperty is case-sensitive and finds only public properties, so names that do
                // not match a SkuEditDTO property exactly are skipped silently.
                if (dtoProperty != null)
                {
                    CheckAndSetPropertyValue(skuModel, field, dtoProperty.GetValue(skuDto), true);
                }
            }
            AutoFillModelData(skuModel);
            _crud.Update(skuModel);
            _unitofWork.Commit(true);
            // The sku cache is cleared only after the commit, so later cached reads do not return
            // the values from before the change.
            CacheMethod.ClearCache<sku>();
            return new List<SyncResult> { new SyncResult { IS_OK = "Y", DATA_ID = id } };
        }

        /// <summary>
        /// 删除补货线: deletes the replenishment line by owner, product and line.
        /// </summary>
        public bool DeleteSkuReplenishment(SkuReplenishmentQueryDTO skuReplenishmentQueryDTO)
        {
            // Rows are deleted by the full key predicate. The method returns true whenever Delete
            // and Commit return without throwing.
            _crud.Delete<sku_replenishment>(c => c.OWNER_ID == skuReplenishmentQueryDTO.OWNER_ID && c.SKU_ID == skuReplenishmentQueryDTO.SKU_ID && c.LINE_ID == skuReplenishmentQueryDTO.LINE_ID);
            _unitofWork.Commit(true);
            // Only the sku_replenishment cache is cleared. The create and edit paths above do not
            // clear it.
            CacheMethod.ClearCache<sku_replenishment>();
            return true;
        }

        public SkuReplenishmentEditDTO GetSkuReplenishmentById(SkuReplenishmentQueryDTO skuReplenishmentQueryDTO)
        {
            // The key values are passed in the order owner, SKU, line.
            return this._baseDataEx.GetEditModel<sku_replenishment, SkuReplenishmentEditDTO>(skuReplenishmentQueryDTO.OWNER_ID, skuReplenishmentQueryDTO.SKU_ID, skuReplenishmentQueryDTO.LINE_ID);
        }

        #endregion

        #region 储位指定
        public List<vSkuPutawayQueryDTO> GetSkuPutawayQueryByParam(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<SCM.WMS7.Model.Models.v_sku_putaway, vSkuPutawayQueryDTO>(seachParameters, "", null, "PC");
        }

        public bool DeletePutawayLoc(SkuPutawayQueryDTO skuPutawayQuery)
        {
            List<string> locList = skuPutawayQuery.LocList;
            // Each location in LocList becomes its own delete for the owner and SKU. The loop only
            // reads the list and does not change it.
            for (int i = locList.Count - 1; i >= 0; i--)
            {
                // Copying the item into a local gives each delete predicate its own location
                // value.
                var loc = locList[i];
                _crud.Delete<sku_putaway>(c => c.OWNER_ID == skuPutawayQuery.OWNER_ID && c.SKU_ID == skuPutawayQuery.SKU_ID && c.LOC == loc);
            }
            // A single commit at the end applies all the deletions together.
            _unitofWork.Commit(true);
            return true;
        }

        public List<string> SaveSkuPutawayLoc(SkuPutawayEditDTO skuPutawayEditDTO)
        {
            List<string> result = new List<string>();
            var putawayModel = _crud.GetByID<sku_putaway>(skuPutawayEditDTO.OWNER_ID, skuPutawayEditDTO.SKU_ID, skuPutawayEditDTO.LOC);
            if (putawayModel != null)
            {
                // An existing putaway row only adds a message to the returned list. The save below
                // still runs in either case.
                result.Add(C.R("SkuManage_000711"));
            }
            _baseDataEx.SaveModel<sku_putaway, SkuPutawayEditDTO>(skuPutawayEditDTO, skuPutawayEditDTO.OWNER_ID, skuPutawayEditDTO.SKU_ID, skuPutawayEditDTO.LOC);
            return result;
        }

        #endregion

        #region 补货层级与订单类型

        /// <summary>
        /// 是否整包(取整)
        /// 订单商品需要取整时，进行取整计算
        /// </summary>
        /// <param name="skuRule"></param>
        /// <returns></returns>
        public bool IsWholePack(SCM.WMS7.Model.Models.sku_rule skuRule, bool isPLU)
        {
            // Whole-pack rounding applies only to a non-PLU item that is not weighted. For
            // example, isPLU false with IS_WEIGHTED "N" or null gives true, and IS_WEIGHTED "Y"
            // gives false.
            return !isPLU && skuRule.IS_WEIGHTED != "Y"; ;
        }

        /// <summary>
        /// 获取有效的商品补货层级与订单类型
        /// </summary>
        /// <param name="ownerId">货主ID</param>
        /// <param name="skuId">商品ID</param>
        /// <returns></returns>
        public SCM.WMS7.Model.Models.sku_rule GetValidRule(string ownerId, string skuId)
        {
            // A product with no rule returns null before the owner is loaded, so the Owner field
            // is left as it was.
            SCM.WMS7.Model.Models.sku_rule skuRule = this._crud.GetByID<sku_rule>(ownerId, skuId);
            if (skuRule == null)
            {
                return null;
            }

            // Loads the owner into the Owner field. The fallbacks below read their defaults from
            // it.
            SetOwnerId(ownerId);

            // The product's own quantity is used when it is above 0; otherwise the owner's is used
            // when it is 0 or more; otherwise the result is null. For example, product 0 with
            // owner 5 gives 5, and product null with owner -1 gives null.
            skuRule.PICK_BOTTOMING_QTY =
                skuRule.PICK_BOTTOMING_QTY > 0
                    ? skuRule.PICK_BOTTOMING_QTY
                    : Owner.PICK_BOTTOMING_QTY >= 0
                        ? Owner.PICK_BOTTOMING_QTY
                        : null;

            // An empty rotation or stock-up rule id on the product is filled from the owner, so
            // the returned rule carries the effective value.
            if (string.IsNullOrEmpty(skuRule.ROTATION_RULE_ID))
            {
                skuRule.ROTATION_RULE_ID = Owner.ROTATION_RULE_ID;
            }
            if (string.IsNullOrEmpty(skuRule.STOCKUP_RULE_ID))
            {
                skuRule.STOCKUP_RULE_ID = Owner.STOCKUP_RULE_ID;
            }

            return skuRule;
        }

        private void SetOwnerId(string ownerId)
        {
            this.Owner = this._crud.GetByID<owner>(ownerId);
        }

        public List<sku> GetSkus(string ownerId, List<string> skuIds)
        {
            // Filters the owner's rows whose SKU_ID appears in skuIds.
            return this._crud.GetByQuery<sku>(n => n.OWNER_ID == ownerId && skuIds.Contains(n.SKU_ID), true, false);
        }
        #endregion

        #region 商品供应商
        public SkuRelatedVendorEditDTO GetSkuRelatedVendor(SkuRelatedVendorQueryDTO srchDto)
        {
            // The related-vendor key is ordered SKU, owner, vendor, unlike the owner-first sku
            // key.
            return _baseDataEx.GetEditModel<sku_related_vendor, SkuRelatedVendorEditDTO>(srchDto.SKU_ID, srchDto.OWNER_ID, srchDto.VENDOR_ID);
        }

        public List<SkuRelatedVendorQueryDTO> GetSkuRelatedVendorList(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<sku_related_vendor, SkuRelatedVendorQueryDTO>(seachParameters, "", null, "PC");
        }

        public List<SyncResult> DeteleSkuRelatedVendor(SkuRelatedVendorQueryDTO srchDto)
        {
            var result = new List<SyncResult>();
            // All vendor links of the product are loaded once, and each requested id is then
            // matched in memory.
            var vendors = _crud.GetByQuery<sku_related_vendor>(p => p.SKU_ID == srchDto.SKU_ID && p.OWNER_ID == srchDto.OWNER_ID, true, false).ToList();

            var vendorIds = srchDto.VENDOR_ID.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
            if (vendorIds == null || !vendorIds.Any())
            {
                // An empty id list gives one "N" result keyed by SKU_ID, and the loop below then
                // adds nothing.
                result.Add(new SyncResult() { DATA_ID = srchDto.SKU_ID, IS_OK = "N", ERROR_MSG = C.R("SkuManage_000750") });
            }
            foreach (var vendorId in vendorIds)
            {
                try
                {
                    // An id that is not linked to the product throws inside the try block, so it
                    // becomes an "N" result and the loop continues.
                    var oldModel = vendors.Find(p => p.SKU_ID == srchDto.SKU_ID && p.OWNER_ID == srchDto.OWNER_ID && p.VENDOR_ID == vendorId);
                    if (oldModel == null)
                    {
                        throw new BusinessException(C.R("Outbound_000006"));
                    }
                    _crud.Delete(oldModel);
                    // Each deletion is committed on its own, so a later failure does not undo
                    // earlier deletions. For example, "V1,V9" with only V1 linked gives V1 "Y" and
                    // V9 "N".
                    _unitofWork.Commit(true);
                    result.Add(new SyncResult() { DATA_ID = vendorId, IS_OK = "Y" });
                }
                catch (Exception ex)
                {
                    // Any exception is turned into an "N" result carrying its message, rather than
                    // being passed on to the caller.
                    result.Add(new SyncResult() { DATA_ID = vendorId, IS_OK = "N", ERROR_MSG = ex.Message });
                }
            }
            return result;
        }

        public string SaveSkuRelatedVendor(SkuRelatedVendorEditDTO skuRelatedVendorDto)
        {
            //添加首选供应商
            SaveExistsFirstChoiceVendor(skuRelatedVendorDto.OWNER_ID, skuRelatedVendorDto.SKU_ID);

            // If a link for this SKU, owner and vendor exists, it is updated; otherwise a new one
            // is inserted.
            var model = _crud.GetByID<sku_related_vendor>(skuRelatedVendorDto.SKU_ID, skuRelatedVendorDto.OWNER_ID, skuRelatedVendorDto.VENDOR_ID);
            if (model == null)
            {
                model = new sku_related_vendor();
                WmsAutoMapper.Mapper.Map<SkuRelatedVendorEditDTO, sku_related_vendor>(skuRelatedVendorDto, model);
                // Audit fields are filled only on the insert branch. The update branch maps the
                // DTO onto the stored row and saves it.
                SCM.WMS7.Service.Common.CommonMethod.AutoFillModelData(model, _unity, true);
                _crud.Insert(model);
            }
            else
            {
                WmsAutoMapper.Mapper.Map<SkuRelatedVendorEditDTO, sku_related_vendor>(skuRelatedVendorDto, model);
                _crud.Update(model);
            }
            _unitofWork.Commit(true);

            // Returns the vendor id from the DTO on both the insert and the update path.
            return skuRelatedVendorDto.VENDOR_ID;
        }

        /// <summary>
        /// 补充商品首选供应商数据到供应商关系表
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="skuId"></param>
        /// <param name="skumodel"></param>
        private void SaveExistsFirstChoiceVendor(string ownerId, string skuId, sku skumodel = null)
        {
            // A product passed in is used as is; otherwise it is loaded by owner and SKU id.
            sku itemDto = null;
            if (skumodel == null)
            {
                itemDto = _crud.GetByID<sku>(ownerId, skuId);
            }
            else
            {
                itemDto = skumodel;
            }
            var vendorMode = _crud.Get<sku_related_vendor>(p => p.OWNER_ID == itemDto.OWNER_ID &&
                                                                p.SKU_ID == itemDto.SKU_ID &&
                                                                p.VENDOR_ID == itemDto.FIRST_CHOICE_VENDOR_ID, false);

            // Nothing is added when the product has no first-choice vendor or the link already
            // exists.
            if (string.IsNullOrEmpty(itemDto.FIRST_CHOICE_VENDOR_ID) || vendorMode != null)
            {
                return;
            }
            var vendorInfo = _crud.Get<vendor>(p => p.VENDOR_ID == itemDto.FIRST_CHOICE_VENDOR_ID, false);
            if (vendorInfo == null)
            {
                // A first-choice vendor id with no vendor record is also skipped, without an
                // error.
                return;
            }
            // The new link copies the product and vendor names and is marked active and not
            // global.
            var skuVendorMode = new sku_related_vendor()
            {
                SKU_ID = itemDto.SKU_ID,
                SKU_NAME = itemDto.SKU_NAME,
                SKU_NAME2 = itemDto.SKU_NAME2,
                OWNER_ID = itemDto.OWNER_ID,
                OWNER_NAME = itemDto.OWNER_NAME,
                VENDOR_ID = vendorInfo.VENDOR_ID,
                VENDOR_NAME = vendorInfo.VENDOR_NAME,
                IS_ACTIVE = "Y",
                IS_GLOBAL = "N"
            };
            CommonMethod.AutoFillModelData(skuVendorMode, _unity, true);
            // The insert is not committed here; the caller's Commit writes it.
            _crud.Insert(skuVendorMode);
        }
        #endregion
    }
}
