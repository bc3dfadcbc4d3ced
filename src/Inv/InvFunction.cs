/*
 * Moves stock between locations and keeps move and transfer headers in step with their lines. To
 * allocate a move line, the line is first checked, and a target location may be suggested through
 * a putaway rule. An allocation rule is then chosen, and inventory with available quantity is
 * searched for. Pick detail rows are inserted across that inventory until the line's remaining
 * quantity is used up, and the line's new totals go through a SQL helper chosen by database type.
 * The work context given to the constructor is kept on the instance. Status updates commit the
 * unit of work only when the status helper returns no message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Edit;
using Quantum.Framework;
using SCM.WMS7.Service.OperationLog;
using System.Data;
using SCM.WMS7.Service.Common.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.Framework.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Mvc;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Cache;
using SCM.Contract.Common;
using R = Quantum.FrameWorkCore.WebUI.C;
namespace SCM.WMS7.Service.Inv
{
    public partial class InvFunction : BaseService
    {
        /// <summary>
        /// Work context from the constructor. Members without their own context parameter resolve
        /// services from it, including SuggestMoveLoc and AutoFillModelData.
        /// </summary>
        IWmsWorkContext _unity;
        IOperationLogProcessor _operationLogProcessor;

        public InvFunction(IWmsWorkContext unity)
        {
            _unity = unity;
            // Resolved once here from the same context, so each instance holds one processor.
            _operationLogProcessor = unity.Resolve<IOperationLogProcessor>();
        }

        /// <summary>
        /// The one location suggested for moving the line (its SKU, LPN, case and quantity, as
        /// InvMoveServiceNew.GetInvMoveSuggestLocs asks for it), limited by locFilter when given.
        /// Throws code "PT000001" when no location can be suggested.
        /// </summary>
        public string CalcInvMoveSuggestLoc(inv_move_detail invMoveDetail, QueryModel locFilter = null)
        {
            // Passes the filter but no putaway rule id. MoveSuggestToLoc does the reverse: a rule
            // id and no filter.
            return SuggestMoveLoc(invMoveDetail, locFilter, null);
        }

        /// <summary>
        /// Sets the line's target location to the one the putaway rule suggests for it.
        /// </summary>
        private void MoveSuggestToLoc(IWmsWorkContext unity, inv_move_detail invMoveDetail, string putawayRuleId)
        {
            // The assignment runs only after SuggestMoveLoc returns, so if no location is found
            // TO_LOC keeps its old value and the exception propagates.
            invMoveDetail.TO_LOC = SuggestMoveLoc(invMoveDetail, null, putawayRuleId);
        }

        /// <summary>
        /// Builds a suggest-location request from the move line and asks IInvMoveService for
        /// exactly one location (SuggestLocQty = 1), returning the first id in the response.
        /// </summary>
        private string SuggestMoveLoc(inv_move_detail invMoveDetail, QueryModel locFilter, string putawayRuleId)
        {
            var ownerInfo = _unity.Resolve<CacheOwnerInfo>();
            // A blank or whitespace SKU_OWNER_ID falls back to the line's OWNER_ID, so the request
            // always carries an owner for the SKU.
            var skuOwnerId = string.IsNullOrWhiteSpace(invMoveDetail.SKU_OWNER_ID) ? invMoveDetail.OWNER_ID : invMoveDetail.SKU_OWNER_ID;
            var request = new SCM.WMS7.DTO.Api.SuggestLocRequestDTO()
            {
                SkuOwnerId = skuOwnerId,
                OwnerId = invMoveDetail.OWNER_ID,
                SkuId = invMoveDetail.SKU_ID,
                LpnId = invMoveDetail.LPN_ID,
                CaseId = invMoveDetail.CASE_ID,
                FromLoc = invMoveDetail.LOC,
                Qty = invMoveDetail.MOVE_QTY.GetValueOrDefault(),
                putawaySuggestLocFilter = locFilter
            };
            // The SKU is looked up in the owner cache by OWNER_ID and SKU_ID. A missing SKU stops
            // the suggestion, because its volume and weight are needed for the request dimensions.
            var sku = ownerInfo.GetSku(invMoveDetail.OWNER_ID, invMoveDetail.SKU_ID, false);
            if (sku == null)
            {
                throw new BusinessException(string.Format(R.R("InvMoveServiceNew_00002"), invMoveDetail.OWNER_ID, invMoveDetail.SKU_ID));
            }
            // Dimensions scale with quantity, and a missing volume or weight counts as 0. Example:
            // volume 0.02, gross weight 1.5, Qty 10 gives Volume 0.2, Weight 15, Count 10.
            request.PutInDimension = new DimensionDTO
            {
                Volume = sku.VOLUME.GetValueOrDefault() * request.Qty,
                Weight = sku.GROSS_WGT.GetValueOrDefault() * request.Qty,
                Count = request.Qty
            };
            var response = _unity.Resolve<IInvMoveService>().CalcSuggestLocIds(request, new SCM.WMS7.DTO.Api.SuggestLocOptions() { SuggestLocQty = 1, PutawayRuleId = putawayRuleId });
            // A null response, a null id list and an empty list all count as no suggestion and
            // raise code PT000001.
            if (response == null || response.LocIds == null || !response.LocIds.Any())
            {
                throw new BusinessException(R.R("InvMoveServiceNew_00003"), "PT000001");
            }
            return response.LocIds.First();
        }

        /// <summary>
        /// 更新移库单头表状态: 关闭时置为已关闭并发出关闭消息, 否则按明细重新计算状态; 随后汇总移库量/确认量并提交.
        /// 返回错误信息, 成功时为空. isItem: 调用来自明细级操作 (分配/取消分配), 状态同样按明细计算.
        /// </summary>
        public string UpdateInvMoveStatus(string moveid, int execStep = 0, bool isItem = false, SCM.RoleManage.DTO.WHConfigQueryDTO wh = null, bool IsExcess = false)
        {
            var repo = _unity.Resolve<CrudRepositoryBase>();
            var invCommonMethod = _unity.Resolve<InvCommonMethod>();
            // The header is loaded first so the close event can serialize it and so the
            // recalculated totals can be set on it before the commit.
            var moveModel = repo.GetByID<inv_move>(moveid);
            int moveStatus;
            // An execStep equal to Closed forces the closed status and records an event carrying
            // the header mapped to InvMoveEditDTO. Any other step derives the status from the
            // lines, passing IsExcess along.
            if (execStep == InvMoveStatus.Closed)
            {
                moveStatus = InvMoveStatus.Closed;
                SCM.WMS7.Service.Tools.MessageTool.SaveEventLog("WMS", C.R("Inv_000117"), Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(CommonMethod.MapData<inv_move, InvMoveEditDTO>(moveModel, new InvMoveEditDTO()), false),
                    Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser(), Quantum.FrameWorkCore.UserSession.UserContext.GetUserSessionID(), null, null, null, moveid, wh);
            }
            else
            {
                moveStatus = invCommonMethod.GetInvMoveStatus(moveid, _unity, null, IsExcess);
            }
            // A non-empty message means the update was refused. Nothing is then committed, and the
            // message goes back to the caller.
            var messageText = invCommonMethod.UpdateInvMoveStatus(moveid, moveStatus, execStep, _unity, false, IsExcess);
            if (string.IsNullOrEmpty(messageText))
            {
                // If the id matched no header, the totals are skipped, but the commit below still
                // runs.
                if (moveModel != null)
                {
                    // Totals are summed again from every line of the move each time. Null
                    // quantities are ignored by Sum, and a move with no lines gets 0.
                    var moveDetails = repo.GetByQuery<inv_move_detail>(q => q.MOVE_ID == moveid, true).ToList();
                    moveModel.TOTAL_MOVE_QTY = moveDetails.Sum(s => s.MOVE_QTY);
                    moveModel.TOTAL_CONFIRM_QTY = moveDetails.Sum(s => s.MOVE_CONFIRM_QTY);
                }
                _unity.Resolve<UnitOfWork<scmwmsContext>>().Commit();
            }
            return messageText;
        }

        /// <summary>
        /// 更新库存转移单头表状态: 关闭时置为已关闭, 否则按明细重新计算状态; 成功时提交. 返回错误信息, 成功时为空.
        /// </summary>
        public string UpdateInvTransferStatus(string transferid, int execStep, bool IsForward = false, IWmsWorkContext unity = null)
        {
            // A context passed by the caller takes precedence over the instance one, so the status
            // reads, the update and the commit all share one context.
            unity = unity ?? _unity;
            var invCommonMethod = unity.Resolve<InvCommonMethod>();
            // As with moves, Closed is forced as given. Otherwise the status is derived from the
            // transfer's lines.
            var transferStatus = execStep == InvTransferStatus.Closed ? InvTransferStatus.Closed : invCommonMethod.GetInvTransferStatus(transferid, unity);
            var messageText = invCommonMethod.UpdateInvTransferStatus(transferid, transferStatus, execStep, unity, IsForward);
            // The commit happens only when the helper reports no error text.
            if (string.IsNullOrEmpty(messageText))
            {
                unity.Resolve<UnitOfWork<scmwmsContext>>().Commit();
            }
            return messageText;
        }
        string holdIdentity;
        /// <summary>
        /// 生成唯一的ID，现在用年月日时分秒表示，放到这个属性里，可能存在重复情况！！！
        /// </summary>
        public string HoldIdentity
        {
            get
            {
                // Filled on the first read and kept for the life of the instance, so every later
                // read returns the same local-clock value at one-second resolution.
                if (string.IsNullOrEmpty(holdIdentity))
                {
                    holdIdentity = DateTime.Now.ToString("yyyyMMddHHmmss");
                }
                return holdIdentity;
            }
        }

        /// <summary>
        /// 自动填充ModelData
        /// </summary>
        /// <param name="oraModel"></param>
        public void AutoFillModelData<T>(T oraModel)
        {
            // The CommonMethod fill, using this instance's context, runs before the base class
            // fill on the same object.
            CommonMethod.AutoFillModelData<T>(oraModel, _unity);
            base.AutoFillModelData(oraModel);
        }

        /// <summary>
        /// 拣配实现
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="_unitofWork"></param>
        /// <param name="item"></param>
        /// <param name="userID"></param>
        /// <param name="wh"></param>
        /// <param name="moveOptions"></param>
        /// <returns></returns>
        public List<inv_move_pick_detail> ExecuteMoveAllocate(IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork, inv_move_detail item, string userID, SCM.RoleManage.DTO.WHConfigQueryDTO wh = null, Dictionary<string, List<string>> dicLogBusinessList = null, string busID = null, string putawayRuleId = null, MoveOptions moveOptions = null)
        {
            var moveRepository = unity.Resolve<CrudRepository<inv_move>>();
            var moveDetailRepository = unity.Resolve<CrudRepository<inv_move_detail>>();
            var _wmsCrudRepository = unity.Resolve<WMSCrudRepository>();

            var invRepository = unity.Resolve<CrudRepository<vinventory>>();
            var locationRepository = unity.Resolve<CrudRepository<location>>();
            var _invCommonMethod = unity.Resolve<InvCommonMethod>();
            var invTransRecord = unity.Resolve<InvTransRecord>();
            var skuRuleRepository = unity.Resolve<CrudRepository<sku_rule>>();
            var ownerRepository = unity.Resolve<CrudRepository<owner>>();
            var _locationService = unity.Resolve<ILocationService>();

            decimal allSumDetailQty = 0;

            // The line is reloaded by MOVE_ID and LINE_ID. Checks and quantity updates use this
            // copy, while item is the source that pick details are mapped from.
            var dbMoveDetail = moveDetailRepository.GetByID(item.MOVE_ID, item.LINE_ID);
            var inv_move = moveRepository.GetByID(dbMoveDetail.MOVE_ID);
            if (inv_move == null)
            {
                throw new BusinessException(R.R("Inv_000080"));
            }
            // The header must not be closed, and the line must be New, PartAllocated or
            // PartConfirmed.
            if (inv_move.MOVE_STATUS_SC.Equals(InvMoveStatus.Closed)) { throw new BusinessException(R.R("Inv_000081")); }
            if (!(dbMoveDetail.MOVE_STATUS_SC.Equals(InvMoveStatus.New) || dbMoveDetail.MOVE_STATUS_SC.Equals(InvMoveStatus.PartAllocated) || dbMoveDetail.MOVE_STATUS_SC.Equals(InvMoveStatus.PartConfirmed)))
            {
                throw new BusinessException(R.R("Inv_000082"));
            }

            // Something must remain to allocate. Example: MOVE_QTY 10, allocated 4, confirmed 6
            // leaves 0, so the line is rejected with the same message as a wrong status.
            if (dbMoveDetail.MOVE_QTY.GetDecValue() - dbMoveDetail.MOVE_ALLOCATED_QTY.GetDecValue() - dbMoveDetail.MOVE_CONFIRM_QTY.GetDecValue() <= 0)
            {
                throw new BusinessException(R.R("Inv_000082"));
            }

            #region 建议库位
            // With a putaway rule, the target location and physical locations are recalculated on
            // the reloaded line, then copied onto item, because pick details are mapped from item.
            if (!string.IsNullOrEmpty(putawayRuleId))
            {
                MoveSuggestToLoc(unity, dbMoveDetail, putawayRuleId);
                unity.Resolve<InvMoveServiceNew>().CalcPhysicsActualLoc(new List<inv_move_detail>() { dbMoveDetail });
                item.LOC = dbMoveDetail.LOC;
                item.PHYSICS_ACTUAL_LOC = dbMoveDetail.PHYSICS_ACTUAL_LOC;
                item.TO_LOC = dbMoveDetail.TO_LOC;
                item.PHYSICS_ACTUAL_TO_LOC = dbMoveDetail.PHYSICS_ACTUAL_TO_LOC;
            }
            #endregion

            location location = null;
            // Target location checks apply only when the header has no destination warehouse.
            // Otherwise location stays null, and the location-strategy check inside the loop is
            // skipped too.
            if (string.IsNullOrEmpty(inv_move.DEST_WH_GID))
            { 
                #region 库位校验
                location = locationRepository.GetByID(item.TO_LOC);
                if (location == null || string.IsNullOrEmpty(location.LOC))
                {
                    throw new BusinessException(R.R("Inv_000083"));
                }

                //移动分配时目标库位不能等于原库位
                owner_work_setting ownerSetting = CacheMethod.GetSetting("SYS-ZC-00008", inv_move.OWNER_ID, unity);
                // The same-place check is on unless owner setting SYS-ZC-00008 exists with value
                // "N". It rejects only when location, LPN and case all equal their targets after
                // GetRealString.
                if (ownerSetting == null || ownerSetting.VALUE != "N")
                {
                    if (dbMoveDetail.LOC.GetRealString() == dbMoveDetail.TO_LOC.GetRealString() &&
                        dbMoveDetail.LPN_ID.GetRealString() == dbMoveDetail.TO_LPN_ID.GetRealString() &&
                        dbMoveDetail.CASE_ID.GetRealString() == dbMoveDetail.TO_CASE_ID.GetRealString())
                    {
                        throw new BusinessException(R.R("InvMoveService_00002"));
                    }
                }
                #endregion
            }

            if (dicLogBusinessList == null)
            {
                dicLogBusinessList = new Dictionary<string, List<string>>();
            }
            // Dictionary.Add throws if busID is already a key in a dictionary the caller passed
            // in, or if busID is null.
            dicLogBusinessList.Add(busID, new List<string>());
            dicLogBusinessList[busID].Add(R.R("Outbound_000158") + dbMoveDetail.SKU_ID);

            // The rule comes from the SKU rule (SKU_OWNER_ID, SKU_ID) first, then the owner. It
            // stays empty when neither has one, and each choice is written to the business log.
            string movePickRuleId = string.Empty;
            sku_rule skuRuleModel = skuRuleRepository.GetByID(item.SKU_OWNER_ID, item.SKU_ID);
            if (skuRuleModel != null && !string.IsNullOrEmpty(skuRuleModel.ALLOCATE_RULE_ID))
            {
                movePickRuleId = skuRuleModel.ALLOCATE_RULE_ID;
                dicLogBusinessList[busID].Add(R.R("Outbound_000163") + skuRuleModel.ALLOCATE_RULE_ID);
            }
            else
            {
                var ownerModel = ownerRepository.GetByID(item.OWNER_ID);
                if (ownerModel != null && !string.IsNullOrEmpty(ownerModel.ALLOCATE_RULE_ID))
                {
                    movePickRuleId = ownerModel.ALLOCATE_RULE_ID;
                    dicLogBusinessList[busID].Add(R.R("Outbound_000164") + ownerModel.ALLOCATE_RULE_ID);
                }
            }

            List<vinventory> invDetailAllocateList = new List<vinventory>();
            //是否已经全部分配了
            var movePickRemainAllocateQty = dbMoveDetail.MOVE_QTY.GetDecReduce(dbMoveDetail.MOVE_ALLOCATED_QTY, dbMoveDetail.MOVE_CONFIRM_QTY);
            var movePickDetailList = new List<inv_move_pick_detail>();
            #region 取到当前库存,并处理规则
            // The reloaded line is mapped onto a vinventory model, whose fields become search
            // conditions, and a condition requiring AVAILABLE_QTY above 0 is added.
            vinventory invSearchModel1 = WmsAutoMapper.Mapper.Map<inv_move_detail, vinventory>(dbMoveDetail);//注意字段的一致性
            SearchParameters invTempSearch1 = _invCommonMethod.GetSearchParaByModel<vinventory>(invSearchModel1);
            invTempSearch1.QueryModel.Items.Add(new ConditionItem()
            {
                Field = vinventory._.AVAILABLE_QTY,
                Method = QueryMethod.GreatThan,
                Value = 0
            });

            // May add "N/A" case or LPN conditions, depending on SYS-10213.
            CheckinvMoveSetting(unity, invTempSearch1, invSearchModel1);
            invDetailAllocateList = invRepository.GetByPage(invTempSearch1).ToList();
            //overAllocateCheck
            ProcessStockupVinventory<vinventory>(invDetailAllocateList, item.SKU_OWNER_ID, ProcessStockupFunctionEnum.OutboundAllocate.ToString(), unity, vinventory._.AVAILABLE_QTY, item.SKU_ID, dicLogBusinessList, busID);

            invDetailAllocateList = invDetailAllocateList.Where(n => n.AVAILABLE_QTY > 0).ToList();

            // Where never returns null, so in practice only an empty list reaches this branch. It
            // is logged and raised as no available inventory.
            if (invDetailAllocateList == null || invDetailAllocateList.Count == 0)
            {
                dicLogBusinessList[busID].Add(R.R("Inv_000087"));
                throw new BusinessException(R.R("Inv_000087"));
            }
            #endregion
            // Rows are used in the order the search returned them. Example: remainder 10 over rows
            // of 6 and 8 gives pick rows of 6 and then 4, after which the loop breaks.
            foreach (var invItem in invDetailAllocateList)
            {
                if (invItem.AVAILABLE_QTY != 0)
                {
                    inv_move_pick_detail movePickModel = CommonMethod.MapData<inv_move_detail, inv_move_pick_detail>(item,new inv_move_pick_detail());
                    //将查询到数据，全部放到检配中
                    movePickModel.MOVE_STATUS_SC = CommonStatus.New;
                    movePickModel.LOT = invItem.LOT;
                    movePickModel.KEY_LOT = invItem.KEY_LOT;
                    movePickModel.LOC = invItem.LOC;
                    movePickModel.LPN_ID = invItem.LPN_ID;
                    movePickModel.CASE_ID = invItem.CASE_ID;
                    // An empty target location keeps the stock in its source location. A null
                    // target case takes the source row's case.
                    if (string.IsNullOrEmpty(dbMoveDetail.TO_LOC))
                    {
                        movePickModel.TO_LOC = invItem.LOC;
                    }
                    else
                    {
                        movePickModel.TO_LOC = dbMoveDetail.TO_LOC;
                    }
                    movePickModel.TO_LPN_ID = dbMoveDetail.TO_LPN_ID;
                    
                    if (CommonMethod.CheckIsNull(dbMoveDetail.TO_CASE_ID))
                    {
                        movePickModel.TO_CASE_ID = invItem.CASE_ID;
                    }
                    else
                    {
                        movePickModel.TO_CASE_ID = dbMoveDetail.TO_CASE_ID;
                    }

                    #region 循环处理
                    movePickModel.GUID = Guid.NewGuid().ToString("N");
                    // The line's allocated quantity grows by exactly each pick row's quantity, and
                    // allSumDetailQty adds the same amounts for the SQL update.
                    if (movePickRemainAllocateQty >= invItem.AVAILABLE_QTY)
                    {
                        dbMoveDetail.MOVE_ALLOCATED_QTY = dbMoveDetail.MOVE_ALLOCATED_QTY + invItem.AVAILABLE_QTY;
                        movePickModel.MOVE_QTY = invItem.AVAILABLE_QTY;
                        movePickRemainAllocateQty -= invItem.AVAILABLE_QTY.Value;
                    }
                    else
                    {
                        dbMoveDetail.MOVE_ALLOCATED_QTY = dbMoveDetail.MOVE_ALLOCATED_QTY + movePickRemainAllocateQty;
                        movePickModel.MOVE_QTY = movePickRemainAllocateQty;
                        movePickRemainAllocateQty = 0;
                    }

                    #region 特殊检配明细
                    // IsClearToCaseId overrides whatever target case was chosen above with "N/A".
                    if(moveOptions != null && moveOptions.IsClearToCaseId)
                    {
                        movePickModel.TO_CASE_ID = "N/A";
                    }
                    #endregion
                    movePickModel.IS_CREATE_DEVICE_TASK = inv_move.IS_GENERATE_DEVICE_TASK;
                    allSumDetailQty += movePickModel.MOVE_QTY.Value;
                    CommonMethod.CheckQty<inv_move_pick_detail>(movePickModel);
                    CommonMethod.ConvertNULL<inv_move_pick_detail>(movePickModel, true);

                    #region 根据库位策略验证目标库位
                    // location is non-null only when the header has no destination warehouse. The
                    // target location is then checked against the location strategy, together with
                    // the move's pick details that are still New.
                    if (location != null)
                    {
                        _locationService.LocValidateCheck(movePickModel.TO_LOC, LocStrategyOperationType.OwnerTransferAllocate, LocStrategyBusinessType.OwnerTransfer,
                            new LocStrategyData()
                            {
                                Qty = movePickModel.MOVE_QTY,
                                LpnId = movePickModel.TO_LPN_ID,
                                CaseId = movePickModel.TO_CASE_ID,
                                SkuId = movePickModel.SKU_ID,
                                OwnerId = movePickModel.OWNER_ID,
                                Loc = movePickModel.TO_LOC,
                                KeyLot = movePickModel.KEY_LOT,
                                OrderId = movePickModel.MOVE_ID
                            },
                            _wmsCrudRepository.GetByQuery<inv_move_pick_detail>(q => q.MOVE_ID == movePickModel.MOVE_ID && q.MOVE_STATUS_SC == InvMoveStatus.New).Select(s => new LocStrategyData
                            {
                                Qty = s.MOVE_QTY,
                                LpnId = s.TO_LPN_ID,
                                CaseId = s.TO_CASE_ID,
                                SkuId = s.SKU_ID,
                                OwnerId = s.OWNER_ID,
                                Loc = s.TO_LOC,
                                KeyLot = s.KEY_LOT,
                                OrderId = s.MOVE_ID
                            }).ToList());
                    }
                    #endregion
                    #endregion
                    _wmsCrudRepository.Insert<inv_move_pick_detail>(movePickModel);
                    //自动赋值ModelData
                    AutoFillModelData<inv_move_pick_detail>(movePickModel);
                    movePickDetailList.Add(movePickModel);
                    // Each inserted pick row posts a MoveAllocate inventory transaction for its
                    // own quantity.
                    invTransRecord.ExecuteSpInventory(_unitofWork, movePickModel, "inv_move_pick_detail", "N", InvOperationType.MoveAllocate, movePickModel.MOVE_QTY.GetDecValue(), null);
                    if (movePickRemainAllocateQty == 0)
                    {
                        break;
                    }
                }
            }
            // The line's status is recalculated from the updated reloaded line, and busID is
            // stamped as its transaction id.
            dbMoveDetail.MOVE_STATUS_SC = _invCommonMethod.GetInvMoveDetailStatus(item.MOVE_ID, item.LINE_ID.ToString(), unity, dbMoveDetail);
            dbMoveDetail.TRANSACTION_ID = busID;
            var ConstrDB = string.Empty;
            // The database type, from wh or else from the session warehouse, is upper-cased and
            // picks the named IOutboundSql implementation.
            if (wh != null)
            {
                ConstrDB = wh.WH_DATABASE_TYPE.ToUpper();
            }
            else
            {
                CacheManager.GetCache();
                ConstrDB = CommonHelper.GetWarehouseFromSession().WH_DATABASE_TYPE.ToUpper();
            }
            int result = unity.ResolveByName<IOutboundSql>(ConstrDB).InvMoveAllocateUpdateInvMoveDetail(dbMoveDetail, allSumDetailQty);
            // The update must touch exactly one row. Anything else raises Inv_000086.
            if (result != 1)
            {
                throw new BusinessException(R.R("Inv_000086"));
            }

            return movePickDetailList;
        }

        #region
        /// <summary>
        /// Reads SYS-10213 and adds "N/A" conditions to the search. Value "1" pins the case when
        /// the line's case is "N/A", "2" pins the LPN likewise, and "3" applies both checks
        /// independently. Missing settings or other values add nothing.
        /// </summary>
        private void CheckinvMoveSetting(IWmsWorkContext unity, SearchParameters TempSearch, vinventory searchModel)
        {
            CacheSysSetting sysSetting = new CacheSysSetting(unity);
            var setting = sysSetting.GetSetting("SYS-10213");
            if (setting != null && setting.VALUE == "1" && searchModel.CASE_ID == "N/A")
            {
                TempSearch.QueryModel.Items.Add(new ConditionItem { Field = vinventory._.CASE_ID, Method = QueryMethod.Equal, Value = "N/A" });
            }
            if (setting != null && setting.VALUE == "2" && searchModel.LPN_ID == "N/A")
            {
                TempSearch.QueryModel.Items.Add(new ConditionItem { Field = vinventory._.LPN_ID, Method = QueryMethod.Equal, Value = "N/A" });
            }
            if (setting != null && setting.VALUE == "3")
            {
                // Example: value "3" with case "N/A" and LPN "P1" adds only the case condition.
                if (searchModel.LPN_ID == "N/A" || searchModel.CASE_ID == "N/A")
                {
                    if (searchModel.CASE_ID == "N/A") { TempSearch.QueryModel.Items.Add(new ConditionItem { Field = vinventory._.CASE_ID, Method = QueryMethod.Equal, Value = "N/A" }); }
                    if (searchModel.LPN_ID == "N/A") { TempSearch.QueryModel.Items.Add(new ConditionItem { Field = vinventory._.LPN_ID, Method = QueryMethod.Equal, Value = "N/A" }); }
                }
            }
        }
        #endregion
    }
}
