/*
 * Allocates stock to a transfer order's open detail lines and saves the resulting pick lines with
 * their inventory and detail updates. Order checks run first, and inactive SKUs stop the call.
 * Each line then finds inventory with available quantity, spreads its remaining quantity over
 * those rows as pick details, and appends generated SQL to two builders. A shared list of rows
 * already drawn on keeps later lines from reusing quantity taken by earlier ones. Only when every
 * line succeeds does a transaction validate target locations, insert the picks, run the collected
 * SQL in batches, and mark the order allocated. Each outcome returns exactly one SyncResult.
 */
using SCM.WMS7.DTO.Common.Print;
using System;
using System.Collections.Generic;
using System.Linq;

using System.Text;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using SCM.Contract.WMS7;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Other;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.VU2;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.Log;
using System.Data.Common;
using SCM.RoleManage.DTO;

namespace SCM.WMS7.Service.Inv
{
    using static SCM.WMS7.DTO.Consts.FlagIsOrNo;

    public partial class InvTransferService : BaseService, IInvTransferService
    {
        public List<SyncResult> Allocate()
        {
            // Every return path adds exactly one entry: Y on success, or N with a message from the
            // inactive-SKU check, a failed line, or a failed save.
            var result = new List<SyncResult>();
            #region 资源声明区
            InvTransRecord _invtransrecord = _unity.Resolve<InvTransRecord>();
            var _cim = _unity.Resolve<InvCommonMethod>();
            InvFunction _ivf = _unity.Resolve<InvFunction>();
            ILocationService _locationService = _unity.Resolve<ILocationService>();
            WHConfigQueryDTO _whConfigQueryDto = _unity.Resolve<WHConfigQueryDTO>();
            // One target status drives both the flow check below and the final UpdateOrderStatus
            // call, so changing it changes both.
            var _allocatedStatus = InvTransferStatus.Allocated;
            CheckExist();
            //可以分配的状态
            var allowableStatus = BuildCanAllocateStatus();
            // The checks run before anything is read or written. The same allowableStatus set
            // later picks which detail lines are allocated.
            CheckOrderStatus(allowableStatus.ToArray());
            CheckFlow(_allocatedStatus, false);
            CheckTransferDetail();
            CheckWavePickTaskDoing();
            #endregion 资源声明区
            var loginUser = UserContext.GetLoginUser();
            var transferId = _order.TRANSFER_ID;
            // Lines whose status is outside the allowable set are left untouched and produce no
            // picks.
            var pickDetails = Details.Where(q => allowableStatus.Contains(q.TRANSFER_STATUS_SC)).ToList();
            var skuownerid = _order.SKU_OWNER_ID;
            var skuids = pickDetails.Select(s => s.SKU_ID).Distinct().ToList();
            // The uppercased database type is compared with ResolveName.ExecuteSql_Oracle to
            // choose Oracle wrapping of the warning SQL and statement-by-statement execution of
            // the inventory SQL.
            var warehouseType = _whConfigQueryDto.WH_DATABASE_TYPE.ToUpper();

            var skus = _unitofWork.DataContext.skus.AsNoTracking().Where(p => skuids.Contains(p.SKU_ID)).ToList();
            List<string> noEnableSkus = new List<string>();
            // SKUs flagged IS_ACTIVE "N" block the whole order before any allocation is attempted.
            foreach (var item in skus.Where(p => p.IS_ACTIVE == "N"))
            {
                noEnableSkus.Add(item.SKU_ID);
            }
            if (noEnableSkus.Count > 0)
            {
                var skus_v = "";
                foreach (var item in noEnableSkus)
                {
                    skus_v += item + ",";
                }
                // Example: with inactive SKUs A and B, skus_v is "A,B,". DATA_ID keeps the
                // trailing comma, while the Substring call trims it for the message, giving "A,B".
                result.Add(new SyncResult { DATA_ID = skus_v, IS_OK = N, ERROR_MSG = string.Format(C.R("SkuNotEnableStateNoAllowOperator"), skus_v.Substring(0, skus_v.Length - 1)) });
                return result;
            }
            // Picks accumulate here across all lines. They reach the store only after the loop
            // finishes without error.
            List<inv_transfer_pick_detail> pdt = new List<inv_transfer_pick_detail>();
            // The first builder collects SQL from ExecuteSpInventory and the second from the
            // detail update. Both are later split on semicolons and executed raw inside the
            // transaction.
            StringBuilder sbInvTransLog = new StringBuilder();
            StringBuilder sbWarningLog = new StringBuilder();
            // The map is keyed by each line's transaction id. Dictionary.Add at the top of the
            // loop sits outside the try, so a repeated key throws out of the method instead of
            // producing a SyncResult.
            var dicLogBusinessList = new Dictionary<string, List<string>>();
            // The order's SKU owner and its SKUs are loaded once for all lines. Distinct removes
            // repeated SKU/rule pairs, and if a SKU still has several rules, FirstOrDefault below
            // takes the first.
            var skurules = _unitofWork.DataContext.sku_rule.AsNoTracking().Where(w => w.OWNER_ID == skuownerid && skuids.Contains(w.SKU_ID)).ToList().Select(s => new
            {
                SKU_ID = s.SKU_ID,
                ROTATION_RULE = s.ROTATION_RULE_ID
            }).Distinct().ToList();

            // This list holds inventory rows already drawn on by earlier lines, matched by LOT,
            // LOC, LPN_ID and CASE_ID. It carries each row's remaining AVAILABLE_QTY across lines.
            var invitems = new List<vinventory>();
            foreach (var item in pickDetails)
            {
                string logid;
                if (!string.IsNullOrEmpty(item.TRANSACTION_ID))
                {
                    logid = item.TRANSACTION_ID;
                }
                else
                {
                    logid = LogEx.GetTransactionId() + "-" + item.LINE_ID;
                }
                dicLogBusinessList.Add(logid, new List<string>());
                try
                {
                    // The stored detail rows for this transfer and line drive a lot-template
                    // check. It uses the first row only, and a missing row skips the check.
                    var d = _repo.GetByQuery<inv_transfer_detail>(q => q.TRANSFER_ID == item.TRANSFER_ID && q.LINE_ID == item.LINE_ID);
                    var cskus = _unity.Resolve<CacheOwnerInfo>();
                    if (d.Count > 0)
                    {
                        var skuids_ = d.Select(n => n.SKU_ID).Distinct().ToArray();
                        var owner_id = d.First().OWNER_ID;
                        var skuowneridd = d.First().SKU_OWNER_ID;
                        // A non-blank SKU_OWNER_ID that differs from OWNER_ID takes precedence
                        // when looking up the SKU and its lot template.
                        if (!string.IsNullOrWhiteSpace(skuowneridd) && skuowneridd != owner_id)
                        {
                            owner_id = skuowneridd;
                        }
                        cskus.AddSkus(owner_id, skuids_);
                        var tempIds = cskus.GetSkus(owner_id).Select(n => n.LOT_TEMPLATE_ID).Distinct().ToArray();
                        cskus.AddLotTemplateDetails(tempIds);
                        var lotsPro = _unity.Resolve<LotDiffProcessor>().SetPrefix("FROM_", "TO_", "PACK_ID", "SKU_ID");
                        var skuforcheck = cskus.GetSku(owner_id, d.First().SKU_ID);
                        var ty = lotsPro.SetLotTemplate(cskus.GetLotTemplateDetails(skuforcheck.LOT_TEMPLATE_ID)).Format(d.First());
                        // An empty result from the lot formatter fails this line with
                        // InvTransferService_00003, naming its LINE_ID.
                        if (string.IsNullOrEmpty(ty))
                        {
                            throw new BusinessException(String.Format(C.R("InvTransferService_00003"), item.LINE_ID));
                        }
                    }
                    //当前详细行对应的商品规则
                    var rr = skurules.FirstOrDefault(s => s.SKU_ID == item.SKU_ID)?.ROTATION_RULE;
                    #region 如果找不到商品设定的周转规则，就找到货主设定周转规则
                    if (string.IsNullOrEmpty(rr))
                    {
                        // The fallback rule comes from the first owner row returned. If no row
                        // qualifies, rr stays empty and is passed on as-is.
                        var owner = _unitofWork.DataContext.owners.AsNoTracking().Where(w => w.OWNER_ID == skuownerid).ToList();
                        if (!StringHelper.IsEmpty(owner)) rr = owner.FirstOrDefault().ROTATION_RULE_ID;
                    }
                    #endregion 如果找不到商品设定的周转规则，就找到货主设定周转规则
                    var invItems = new List<vinventory>();
                    // arr sums the quantities picked for this line and is passed to the detail
                    // update after the loop.
                    var arr = 0m;
                    // The count of picks before this line lets the check after the loop see
                    // whether this line added any.
                    var pdtCountBefore = pdt.Count;
                    //分配列表数量
                    var availableQty = CommonMethod.GetDecReduce(item.TRANSFER_QTY, item.TRANSFER_ALLOCATED_QTY, item.TRANSFER_CONFIRM_QTY);
                    var pickDetail = new vinventory();
                    // When all four source keys are given, the view is queried directly for that
                    // exact position with AVAILABLE_QTY above zero, and no rotation rule is used.
                    if (!string.IsNullOrEmpty(item.FROM_LOT) && !string.IsNullOrEmpty(item.FROM_LOC) && !string.IsNullOrEmpty(item.FROM_LPN_ID) && !string.IsNullOrEmpty(item.FROM_CASE_ID))
                    {
                        pickDetail.LOT = item.FROM_LOT;
                        pickDetail.LOC = item.FROM_LOC;
                        pickDetail.LPN_ID = item.FROM_LPN_ID;
                        pickDetail.CASE_ID = item.FROM_CASE_ID;
                        var search_parms = _invcommonMethod.GetSearchParaByModel(pickDetail);
                        search_parms.QueryModel.Items.Add(new ConditionItem { Field = "AVAILABLE_QTY", Method = QueryMethod.GreaterThan, Value = 0 });
                        invItems = _unitofWork.DataContext.vinventory.AsNoTracking().Where(search_parms.QueryModel).ToList();
                    }
                    else
                    {
                        // Otherwise a filter model is built from owner, SKU and whichever FROM_
                        // values are set. Blank or missing ones are not copied.
                        pickDetail.OWNER_ID = item.OWNER_ID;
                        pickDetail.SKU_ID = item.SKU_ID;
                        if (!string.IsNullOrEmpty(item.FROM_LOT))
                        {
                            pickDetail.LOT = item.FROM_LOT;
                        }
                        if (!string.IsNullOrEmpty(item.FROM_KEY_LOT))
                        {
                            pickDetail.KEY_LOT = item.FROM_KEY_LOT;
                        }
                        if (!string.IsNullOrEmpty(item.FROM_LOC))
                        {
                            pickDetail.LOC = item.FROM_LOC;
                        }
                        if (!string.IsNullOrEmpty(item.FROM_LPN_ID))
                        {
                            pickDetail.LPN_ID = item.FROM_LPN_ID;
                        }
                        if (!string.IsNullOrEmpty(item.FROM_CASE_ID))
                        {
                            pickDetail.CASE_ID = item.FROM_CASE_ID;
                        }
                        if (!string.IsNullOrEmpty(item.FROM_EXTERNAL_LOT))
                        {
                            pickDetail.EXTERNAL_LOT = item.FROM_EXTERNAL_LOT;
                        }
                        if (!string.IsNullOrEmpty(item.FROM_SKU_PROPERTY))
                        {
                            pickDetail.SKU_PROPERTY = item.FROM_SKU_PROPERTY;
                        }
                        if (item.FROM_PRODUCE_DATE != null)
                        {
                            // A DateTime.MinValue date is treated like an absent one and not used
                            // as a filter.
                            if (item.FROM_PRODUCE_DATE != null && item.FROM_PRODUCE_DATE != DateTime.MinValue)
                            {
                                pickDetail.PRODUCE_DATE = item.FROM_PRODUCE_DATE;
                            }
                        }
                        if (item.FROM_EXPIRE_DATE != null)
                        {
                            if (item.FROM_EXPIRE_DATE != null && item.FROM_EXPIRE_DATE != DateTime.MinValue)
                            {
                                pickDetail.EXPIRE_DATE = item.FROM_EXPIRE_DATE;
                            }
                        }
                        if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR01))
                        {
                            pickDetail.LOT_ATTR01 = item.FROM_LOT_ATTR01;
                        }
                        if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR02))
                        {
                            pickDetail.LOT_ATTR02 = item.FROM_LOT_ATTR02;
                        }
                        if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR03))
                        {
                            pickDetail.LOT_ATTR03 = item.FROM_LOT_ATTR03;
                        }
                        if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR04))
                        {
                            pickDetail.LOT_ATTR04 = item.FROM_LOT_ATTR04;
                        }
                        if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR05))
                        {
                            pickDetail.LOT_ATTR05 = item.FROM_LOT_ATTR05;
                        }
                        if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR06))
                        {
                            pickDetail.LOT_ATTR06 = item.FROM_LOT_ATTR06;
                        }
                        if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR07))
                        {
                            pickDetail.LOT_ATTR07 = item.FROM_LOT_ATTR07;
                        }
                        if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR08))
                        {
                            pickDetail.LOT_ATTR08 = item.FROM_LOT_ATTR08;
                        }
                        if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR09))
                        {
                            pickDetail.LOT_ATTR09 = item.FROM_LOT_ATTR09;
                        }
                        if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR10))
                        {
                            pickDetail.LOT_ATTR10 = item.FROM_LOT_ATTR10;
                        }
                        if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR11))
                        {
                            pickDetail.LOT_ATTR11 = item.FROM_LOT_ATTR11;
                        }
                        if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR12))
                        {
                            pickDetail.LOT_ATTR12 = item.FROM_LOT_ATTR12;
                        }
                        if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR13))
                        {
                            pickDetail.LOT_ATTR13 = item.FROM_LOT_ATTR13;
                        }
                        if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR14))
                        {
                            pickDetail.LOT_ATTR14 = item.FROM_LOT_ATTR14;
                        }
                        if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR15))
                        {
                            pickDetail.LOT_ATTR15 = item.FROM_LOT_ATTR15;
                        }
                        if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR16))
                        {
                            pickDetail.LOT_ATTR16 = item.FROM_LOT_ATTR16;
                        }
                        if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR17))
                        {
                            pickDetail.LOT_ATTR17 = item.FROM_LOT_ATTR17;
                        }
                        if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR18))
                        {
                            pickDetail.LOT_ATTR18 = item.FROM_LOT_ATTR18;
                        }
                        if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR19))
                        {
                            pickDetail.LOT_ATTR19 = item.FROM_LOT_ATTR19;
                        }
                        if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR20))
                        {
                            pickDetail.LOT_ATTR20 = item.FROM_LOT_ATTR20;
                        }
                        if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR21))
                        {
                            pickDetail.LOT_ATTR21 = item.FROM_LOT_ATTR21;
                        }
                        if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR22))
                        {
                            pickDetail.LOT_ATTR22 = item.FROM_LOT_ATTR22;
                        }
                        if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR23))
                        {
                            pickDetail.LOT_ATTR23 = item.FROM_LOT_ATTR23;
                        }
                        if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR24))
                        {
                            pickDetail.LOT_ATTR24 = item.FROM_LOT_ATTR24;
                        }
                        if (!string.IsNullOrEmpty(item.FROM_LOT_ATTR25))
                        {
                            pickDetail.LOT_ATTR25 = item.FROM_LOT_ATTR25;
                        }
                        // Attributes 26 to 30 are tested only for null, not with the string
                        // emptiness checks used above.
                        if (item.FROM_LOT_ATTR26 != null)
                        {
                            pickDetail.LOT_ATTR26 = item.FROM_LOT_ATTR26;
                        }
                        if (item.FROM_LOT_ATTR27 != null)
                        {
                            pickDetail.LOT_ATTR27 = item.FROM_LOT_ATTR27;
                        }
                        if (item.FROM_LOT_ATTR28 != null)
                        {
                            pickDetail.LOT_ATTR28 = item.FROM_LOT_ATTR28;
                        }
                        if (item.FROM_LOT_ATTR29 != null)
                        {
                            pickDetail.LOT_ATTR29 = item.FROM_LOT_ATTR29;
                        }
                        if (item.FROM_LOT_ATTR30 != null)
                        {
                            pickDetail.LOT_ATTR30 = item.FROM_LOT_ATTR30;
                        }
                        if (!string.IsNullOrEmpty(item.FROM_FACTORY_CODE))
                        {
                            pickDetail.FACTORY_CODE = item.FROM_FACTORY_CODE;
                        }
                        if (!string.IsNullOrEmpty(item.FROM_STORAGE_LOCATION))
                        {
                            pickDetail.STORAGE_LOCATION = item.FROM_STORAGE_LOCATION;
                        }
                        // Only this branch passes the rotation rule rr. The generated SQL text is
                        // run raw and mapped to vinventory rows.
                        var vinvsql = _ivf.SetGetvinvSql(pickDetail, rr, _unity, _unitofWork);
                        invItems = CommonMethod.GetDataObjectList<vinventory>(_unitofWork.DataContext, vinvsql).ToList();
                    }
                    // Stock-up processing runs before the positive-quantity filter, so any
                    // AVAILABLE_QTY it changes is respected by that filter. It also receives the
                    // line's log list through dicLogBusinessList and logid.
                    _ivf.ProcessStockupVinventory(invItems, item.OWNER_ID, ProcessStockupFunctionEnum.InvTransferAllocate.ToString(), _unity, "AVAILABLE_QTY", item.SKU_ID, dicLogBusinessList, logid);
                    invItems = invItems.Where(n => n.AVAILABLE_QTY > 0).ToList();
                    if (invItems == null || invItems.Count == 0)
                    {
                        // No inventory with available quantity fails the line with Inv_000087.
                        throw new BusinessException(C.R("Inv_000087"));
                    }
                    if (invitems.Any())
                    {
                        foreach (var tempitem in invItems)
                        {
                            var item_temp = invitems.FirstOrDefault(f => f.LOT == tempitem.LOT && f.LOC == tempitem.LOC && f.LPN_ID == tempitem.LPN_ID && f.CASE_ID == tempitem.CASE_ID);
                            if (item_temp != null)
                            {
                                tempitem.AVAILABLE_QTY = item_temp.AVAILABLE_QTY;
                            }
                        }
                        invItems = invItems.Where(w => w.AVAILABLE_QTY > 0).ToList();
                    }
                    foreach (var Invitem in invItems)
                    {
                        // Each inventory row drawn on becomes one pick detail, starting from the
                        // line's data.
                        var pic_detail = CommonMethod.MapData(item, new inv_transfer_pick_detail(), null, "FROM_");

                        // Picks start as New, which is the status the location check later reads
                        // back from the store.
                        pic_detail.TRANSFER_STATUS_SC = InvTransferStatus.New;
                        // 数据锁定，数据回填
                        if (string.IsNullOrEmpty(item.FROM_LOT))
                        {
                            pic_detail.LOT = Invitem.LOT;
                        }
                        else
                        {
                            pic_detail.LOT = item.FROM_LOT;
                        }
                        if (string.IsNullOrEmpty(item.FROM_KEY_LOT))
                        {
                            pic_detail.KEY_LOT = Invitem.KEY_LOT;
                        }
                        else
                        {
                            pic_detail.KEY_LOT = item.FROM_KEY_LOT;
                        }
                        if (string.IsNullOrEmpty(item.FROM_LOC))
                        {
                            pic_detail.LOC = Invitem.LOC;
                        }
                        else
                        {
                            pic_detail.LOC = item.FROM_LOC;
                        }
                        if (CommonMethod.CheckIsNull(item.FROM_LPN_ID))
                        {
                            pic_detail.LPN_ID = Invitem.LPN_ID;
                        }
                        else
                        {
                            pic_detail.LPN_ID = item.FROM_LPN_ID;
                        }
                        if (CommonMethod.CheckIsNull(item.FROM_CASE_ID))
                        {
                            pic_detail.CASE_ID = Invitem.CASE_ID;
                        }
                        else
                        {
                            pic_detail.CASE_ID = item.FROM_CASE_ID;
                        }
                        // Without explicit destination values, the target location, LPN and case
                        // default to the source inventory row's own.
                        if (string.IsNullOrEmpty(item.TO_LOC))
                        {
                            pic_detail.TO_LOC = Invitem.LOC;
                        }
                        else
                        {
                            pic_detail.TO_LOC = item.TO_LOC;
                        }
                        if (CommonMethod.CheckIsNull(item.TO_LPN_ID))
                        {
                            pic_detail.TO_LPN_ID = Invitem.LPN_ID;
                        }
                        else
                        {
                            pic_detail.TO_LPN_ID = item.TO_LPN_ID;
                        }
                        if (CommonMethod.CheckIsNull(item.TO_CASE_ID))
                        {
                            pic_detail.TO_CASE_ID = Invitem.CASE_ID;
                        }
                        else
                        {
                            pic_detail.TO_CASE_ID = item.TO_CASE_ID;
                        }

                        // The "N" format gives 32 hex digits with no hyphens.
                        pic_detail.GUID = Guid.NewGuid().ToString("N");
                        // Example: with 50 still to allocate and rows of 30 and 40, the first pick
                        // takes all 30, leaving 20. The second takes 20, leaving 0, and the loop
                        // breaks.
                        if (availableQty >= Invitem.AVAILABLE_QTY)
                        {
                            item.TRANSFER_ALLOCATED_QTY = item.TRANSFER_ALLOCATED_QTY + Invitem.AVAILABLE_QTY;
                            pic_detail.TRANSFER_QTY = Invitem.AVAILABLE_QTY;
                            availableQty = availableQty - Invitem.AVAILABLE_QTY.GetValueOrDefault();
                        }
                        else
                        {
                            item.TRANSFER_ALLOCATED_QTY = item.TRANSFER_ALLOCATED_QTY + availableQty;
                            pic_detail.TRANSFER_QTY = availableQty;
                            availableQty = 0;
                        }
                        // The line status is recomputed after each pick, once the allocated
                        // quantity has been raised.
                        item.TRANSFER_STATUS_SC = _cim.GetInvTransferDetailStatus(transferId, item.LINE_ID.ToString(), _unity, item);
                        item.TRANSACTION_ID = logid;
                        // Target lot fields are blanked on every pick, so picks never carry a
                        // destination lot.
                        pic_detail.TO_KEY_LOT = "";
                        pic_detail.TO_LOT = "";
                        CommonMethod.ConvertNULL(pic_detail);
                        CommonMethod.AutoFillModelData(pic_detail, _unity, true, true, null);
                        arr = arr + pic_detail.TRANSFER_QTY.Value;
                        pdt.Add(pic_detail);
                        // The row's remaining quantity is lowered by this pick, so a row partly
                        // used by one line still offers the rest to later lines.
                        Invitem.AVAILABLE_QTY = CommonMethod.GetDecReduce(Invitem.AVAILABLE_QTY, pic_detail.TRANSFER_QTY);

                        // The remaining quantity is written back to the shared list. A row's first
                        // use stores the row object itself.
                        var invItemget = invitems.FirstOrDefault(f => f.LOT == Invitem.LOT && f.LOC == Invitem.LOC && f.LPN_ID == Invitem.LPN_ID && f.CASE_ID == Invitem.CASE_ID);
                        if (invItemget != null)
                        {
                            invItemget.AVAILABLE_QTY = Invitem.AVAILABLE_QTY;
                        }
                        else
                        {
                            invitems.Add(Invitem);
                        }

                        // Records a TransferAllocate inventory operation for the pick quantity.
                        // Its SQL goes into sbInvTransLog and is only executed after all lines
                        // succeed.
                        _invtransrecord.ExecuteSpInventory(_unitofWork, pic_detail, "inv_transfer_pick_detail", N, InvOperationType.TransferAllocate, pic_detail.TRANSFER_QTY.GetDecValue(), null, false, sbInvTransLog);

                        // If the rows run out before availableQty reaches zero, the line stays
                        // partly allocated without an error.
                        if (availableQty <= 0)
                        {
                            break;
                        }
                    }
                    // pdt accumulates across all lines, so this branch compares it with its size
                    // before this line to judge only the current line's picks.
                    if (pdt.Count > pdtCountBefore)
                    {
                        // The detail update must report exactly 1, or the line fails with
                        // Inv_000098.
                        if (WorkContextExtensions.Resolve<IOutboundSql>(_unity, warehouseType).InvTransferAllocateUpdateInvTransferDetail(item, arr, sbWarningLog) != 1)
                        {
                            throw new BusinessException(C.R("Inv_000098"));
                        }
                    }
                    else
                    {
                        throw new BusinessException(C.R("Processor_000031"));
                    }
                }
                catch (Exception ex)
                {
                    // Any failure in a line reloads that line, resets the unit of work, and
                    // returns at once. The picks in pdt and the SQL collected so far are never
                    // executed.
                    _repo.Reload(item);
                    _unitofWork.Reset();
                    result.Add(new SyncResult { IS_OK = N, ERROR_MSG = ex.Message });
                    return result;
                }
                // A line that logged nothing gets a default message, so each processed line has at
                // least one log entry.
                if (!dicLogBusinessList[logid].Any())
                {
                    dicLogBusinessList[logid].Add(C.R("InvTransferService_00005"));
                }
            }
            // A transaction is opened only when none is active. Otherwise his stays null, and
            // commit or rollback is left to whoever opened the outer one.
            using var his = _unitofWork.DataContext.Database.CurrentTransaction == null ? _unitofWork.DataContext.Database.BeginTransaction() : null;
            // Existing New picks for this order, read from the store, are the context for location
            // checks. Each new pick in pdt joins them once it has been checked.
            try
            {
                // Existing unprocessed pick lines for this order, read from the store, serve as
                // context for the location checks; each new pick in pdt is added once checked.
                var ldt = _repo.GetByQuery<inv_transfer_pick_detail>(q => q.TRANSFER_ID == _order.TRANSFER_ID && q.TRANSFER_STATUS_SC == InvTransferStatus.New).Select(s => new LocStrategyData
                {
                    Qty = s.TRANSFER_QTY,
                    LpnId = s.TO_LPN_ID,
                    CaseId = s.TO_CASE_ID,
                    SkuId = s.SKU_ID,
                    OwnerId = s.OWNER_ID,
                    Loc = s.TO_LOC,
                    KeyLot = s.KEY_LOT,
                    OrderId = s.TRANSFER_ID
                }).ToList();
                var toLocs = pdt.Select(s => s.TO_LOC).Distinct().ToList();
                _repo.GetByQuery<location>(q => toLocs.Contains(q.LOC));
                foreach (var item in pdt)
                {
                    var locStrategyData = new LocStrategyData
                    {
                        Qty = item.TRANSFER_QTY,
                        LpnId = item.TO_LPN_ID,
                        CaseId = item.TO_CASE_ID,
                        SkuId = item.SKU_ID,
                        OwnerId = item.OWNER_ID,
                        Loc = item.TO_LOC,
                        KeyLot = item.KEY_LOT,
                        OrderId = item.TRANSFER_ID
                    };
                    // Each target location is checked against the existing picks and the earlier
                    // picks of this call. The pick is added only afterwards, so it is never
                    // compared with itself.
                    _locationService.LocValidateCheck(item.TO_LOC, LocStrategyOperationType.TransferTo, LocStrategyBusinessType.TransferOrder, locStrategyData, ldt);
                    ldt.Add(locStrategyData);
                }
                // Every processed line either added picks or threw, so pdt is non-empty here. The
                // picks are added to the context only when the first carries a TRANSFER_ID.
                if (!string.IsNullOrEmpty(pdt.FirstOrDefault().TRANSFER_ID))
                {
                    _unitofWork.DataContext.inv_transfer_pick_detail.AddRange(pdt);
                }
                

                #region 语句大于500条分批执行
                // Warning SQL is split on semicolons, with empty pieces dropped. Over 500
                // statements run in chunks of 500; for example, 1200 gives chunks of 500, 500 and
                // 200, and the short last chunk ends the loop. Exactly 1000 ends on the empty
                // third chunk instead.
                if (sbWarningLog.Length > 0)
                {
                    var sqllist = new List<string>();
                    var strarg = sbWarningLog.ToString().Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                    if (strarg.Count > 500)
                    {
                        var i = 0;
                        while (true)
                        {
                            var temp = strarg.Skip(i * 500).Take(500).ToList();
                            if (temp.Count == 0)
                            {
                                break;
                            }
                            var s = string.Join(";", temp.Select(s =>
                            {
                                var sql = CommonMethod.SpecStrMethod(s);
                                return sql;
                            }).ToArray()); 
                            // On Oracle each chunk is wrapped in ORACLE_TRANS_FORMAT before
                            // execution.
                            if (warehouseType == ResolveName.ExecuteSql_Oracle)
                            {
                                s = string.Format(ORACLE_TRANS_FORMAT, s);
                            }
                            sqllist.Add(s);
                            if (temp.Count < 500)
                            {
                                break;
                            }
                            i++;
                        }
                    }
                    else
                    {
                        // With 500 or fewer statements, the whole text goes through SpecStrMethod
                        // once, instead of statement by statement as in the chunked path.
                        var s = CommonMethod.SpecStrMethod(sbWarningLog.ToString());
                        if (warehouseType == ResolveName.ExecuteSql_Oracle)
                        {
                            s = string.Format(ORACLE_TRANS_FORMAT, s);
                        }
                        sqllist.Add(s);
                    }
                    sqllist.ForEach(f => _unitofWork.DataContext.Database.ExecuteSqlRaw(f));
                }
                // Inventory SQL is chunked the same way but never wrapped.
                if (sbInvTransLog.Length > 0)
                {
                    var sqllist = new List<string>();
                    var strarg = sbInvTransLog.ToString().Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                    if (strarg.Count > 500)
                    {
                        var i = 0;
                        while (true)
                        {
                            var temp = strarg.Skip(i * 500).Take(500).ToList();
                            if (temp.Count == 0)
                            {
                                break;
                            }
                            var s = string.Join(";", temp.Select(s =>
                            {
                                var sql = CommonMethod.SpecStrMethod(s);
                                return sql;
                            }).ToArray());
                            sqllist.Add(s);
                            if (temp.Count < 500)
                            {
                                break;
                            }
                            i++;
                        }
                    }
                    else
                    {
                        var s = CommonMethod.SpecStrMethod(sbInvTransLog.ToString());
                        sqllist.Add(s);
                    }
                    // On Oracle each chunk is split again and every statement executed on its own.
                    // Other databases run each chunk in a single call.
                    if(warehouseType == ResolveName.ExecuteSql_Oracle)
                    {
                        sqllist.ForEach(idx => {
                            idx.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList().ForEach(rp => {
                                _unitofWork.DataContext.Database.ExecuteSqlRaw(rp);
                            });
                        });                        
                    }else
                    {
                        sqllist.ForEach(f => _unitofWork.DataContext.Database.ExecuteSqlRaw(f));
                    }                    
                }
                #endregion
                // The first commit saves the picks and the effects of the raw SQL. Only then are
                // the order's status, reviewer and operation log updated and committed a second
                // time.
                _unitofWork.Commit();

                // 处理订单的状态
                UpdateOrderStatus(_allocatedStatus);
                //转储状态
                _order.REVIEWED_BY = loginUser.UserID;
                _order.REVIEWED_DATE = DateTime.Now;
                _repo.Update(_order);
                var statusName = _sysCode.GetDetailName(_allocatedStatus.ToString());
                // The operation log records the allocated status's display name between "#" marks.
                _operationLogProcessor.UdfLog(new SCM.WMS7.Service.OperationLog.UdfOperationInfo() { BussnessId = _order.TRANSFER_ID, OperationModule = SCM.WMS7.Service.OperationLog.OperationModule.TRANSFER, OperationLog = "#" + statusName + "#" });
                // 提交事物
                _unitofWork.Commit();
                // The outer transaction is committed only when this method opened it.
                if (his != null)
                {
                    his.Commit();
                }
                result.Add(new SyncResult { IS_OK = Y });
            }
            catch (Exception ex)
            {
                if (his != null)
                {
                    // Rollback likewise applies only to a transaction this method opened, before
                    // the unit of work is reset.
                    his.Rollback();
                }                
                _unitofWork.Reset();
                // The failure is logged with the Inv_000214 text, then returned as the single N
                // result.
                LogEx.LogInfo(C.R("Inv_000214") + ex.Message);
                result.Add(new SyncResult { IS_OK = N, ERROR_MSG = ex.Message });
                return result;
            }
            // Business logs are written on a background task, and only after a successful save;
            // every failure path returns before this point. The user and session are read inside
            // the task.
            MultiTaskFactory.RunTask(() => { CommonMethod.LogBusiness(dicLogBusinessList, UserContext.GetLoginUser(), UserContext.GetUserSessionID()); });
            return result;
        }
    }
}
