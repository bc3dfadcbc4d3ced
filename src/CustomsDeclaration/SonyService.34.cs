/*
 * Turns comma-separated replenishment task identifiers into replenishment advice orders, each with
 * one detail line per SKU, source location and SKU property. Replenishment rows and LIKU inventory
 * for all ids are read once up front. Each id is then handled in its own transaction: it either
 * creates a new advice order with numbered detail lines, or merges quantities into the existing
 * order whose EXTERNAL_ORDER_ID equals the id. Every id adds one SyncResult, marked Y with the
 * advice id or N with the error message, so one failing id does not stop the others.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.Applications;
using Quantum.Framework.Core.ExtensionMethods;
using Quantum.Framework.Utility;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.K3Soft;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.SOA;
using SCM.WMS7.Contract.IService;
using SCM.WMS7.DTO.CustomsReport;
using SCM.WMS7.DTO.DTO_Smart;
using SCM.WMS7.DTO.DTO_SonySupplier;
using SCM.WMS7.DTO.Enums;
using SCM.WMS7.DTO.Enums.RoleManage;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.SonyReport;
using SCM.WMS7.DTO.WS_Project;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using Qt = Quantum.FrameWorkCore.CommonModels;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SonyService : BaseService, ISonyService, ICustomizedImport
    {
        public List<SyncResult> ReplenishmentProposalGeneration(string ids)
        {
            var result = new List<SyncResult>();
            // There is no trimming, so an empty input gives a single empty id, which fails the
            // lookup below and is reported as N.
            var idList = ids.Split(',').ToList();
            var whInfo = CommonMethod.GetWh(_unity);
            var replenishments = _repo.GetByQuery<replenishment>(r => idList.Contains(r.REPLENISHMENT_IDENTITY), true, false);
            var onwerIds = replenishments.Select(s => s.OWNER_ID).Distinct().ToList();
            var skus = replenishments.Select(s => s.SKU_ID).Distinct().ToList();
            var skuPropertys = replenishments.Select(s => s.SKU_PROPERTY).Distinct().ToList();
            // The filter checks owners, SKUs and properties as separate sets, so it can return
            // combinations no task asked for. The per-line filters later narrow it to the exact
            // owner, SKU and property.
            var liKuVInventoryList = _repo.GetByQuery<vinventory_std>(s => onwerIds.Contains(s.OWNER_ID)
            && skus.Contains(s.SKU_ID) && skuPropertys.Contains(s.SKU_PROPERTY) && s.LOC == "LIKU", true, false);
            foreach (var item in idList)
            {
                var r = new SyncResult();
                // The transaction is per id, so a rollback undoes only the current id's inserts
                // and updates. Ids handled earlier stay committed.
                using (var Transaction = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
                {
                    try
                    {
                        // A repeated id in the input is processed again. By then its advice order
                        // exists, so the quantities are added a second time.
                        var modelList = replenishments.Where(s => s.REPLENISHMENT_IDENTITY == item).ToList();
                        if (!modelList.Any())
                        {
                            // Thrown when no replenishment row carries this id; the catch below
                            // turns it into an N result.
                            throw new BusinessException("补货建议任务识别号：" + item + "存在");
                        }
                        var advice = _repo.Get<replenishment_advice_order>(s => s.EXTERNAL_ORDER_ID == item, false);
                        string newId = string.Empty;
                        // The owner of the first row is stamped on the order and on every detail
                        // line for this id.
                        var ownerId = modelList.First().OWNER_ID;
                        if (advice == null)
                        {
                            var insert = new replenishment_advice_order();
                            //取仓库ID
                            insert.WH_ID = whInfo.WH_GID;
                            insert.REPLENISHMENT_ADVICE_ID = _nextNumberGenService.GenNextNumStr("REPLENISHMENT_ADVICE_ORDER", whInfo);
                            insert.OWNER_ID = ownerId;
                            insert.REPLENISHMENT_ADVICE_STATUS = "10";
                            insert.EXTERNAL_ORDER_ID = item;
                            insert.MOVE_MODE_SC = "OrderMove";
                            insert.MOVE_TYPE_SC = "Replenishment";
                            // Sum over nullable quantities skips nulls and returns 0 for no
                            // values, so .Value does not fail here.
                            insert.TOTAL_MOVE_QTY = modelList.Sum(s => s.REP_TASK_QTY).Value;
                            insert.CREATED_BY = LoginUser.UserID;
                            insert.CREATED_DATE = DateTime.Now;
                            insert.UPDATED_BY = LoginUser.UserID;
                            insert.UPDATED_DATE = DateTime.Now;
                            _repo.Insert(insert);
                            int line = 0;
                            // Rows are merged per SKU, source location and property. For example,
                            // three rows for one key with quantities 5, 3 and 2 become one detail
                            // with PLAN_QTY 10. TO_LOC and SKU_NAME come from the group's first
                            // row.
                            foreach (var sub in modelList.GroupBy(s => new
                            {
                                s.SKU_ID,
                                s.FROM_LOC,
                                s.SKU_PROPERTY
                            }).ToDictionary(k => k.Key, v => v.ToList()))
                            {
                                var subModelList = sub.Value.ToList();
                                var model = subModelList.First();
                                line++;
                                var detail = new replenishment_advice_order_detail();
                                detail.WH_ID = whInfo.WH_GID;
                                detail.REPLENISHMENT_ADVICE_ID = insert.REPLENISHMENT_ADVICE_ID;
                                detail.LINE_ID = line.ToString();
                                detail.STATUS = "10";
                                detail.OWNER_ID = ownerId;
                                detail.SKU_ID = model.SKU_ID;
                                detail.SKU_NAME = model.SKU_NAME;
                                detail.SKU_PROPERTY = model.SKU_PROPERTY;
                                detail.LOC = model.FROM_LOC;
                                detail.TO_LOC = model.TO_LOC;
                                detail.PLAN_QTY = subModelList.Sum(s => s.REP_TASK_QTY).Value;
                                // LIKU_INV_QTY is filled only when the destination is 080 or LIKU;
                                // other details leave it unset.
                                if ("080" == model.TO_LOC || "LIKU" == model.TO_LOC)
                                {
                                    var iNv = liKuVInventoryList.Where(s => s.OWNER_ID == model.OWNER_ID &&
                                    s.SKU_ID == model.SKU_ID && s.SKU_PROPERTY == model.SKU_PROPERTY && s.LOC == "LIKU").ToList();
                                    detail.LIKU_INV_QTY = iNv.Sum(s => s.INV_QTY);
                                }
                                detail.CREATED_BY = LoginUser.UserID;
                                detail.CREATED_DATE = DateTime.Now;
                                detail.UPDATED_BY = LoginUser.UserID;
                                detail.UPDATED_DATE = DateTime.Now;
                                _repo.Insert(detail);
                            }
                            newId = insert.REPLENISHMENT_ADVICE_ID;
                        }
                        else
                        {
                            newId = advice.REPLENISHMENT_ADVICE_ID;
                            // An advice order in status 150 is rejected outright, so nothing for
                            // this id is merged.
                            if ("150" == advice.REPLENISHMENT_ADVICE_STATUS)
                            {
                                throw new BusinessException("当前补货建议单" + newId + "是关闭状态，不允许编辑");
                            }
                            // Holds the highest line number handed out in this loop. It keeps
                            // numbering rising even if the query below does not yet return rows
                            // inserted earlier in the same loop.
                            var lastLine = 0;
                            foreach (var sub in modelList.GroupBy(s => new
                            {
                                s.SKU_ID,
                                s.FROM_LOC,
                                s.SKU_PROPERTY
                            }).ToDictionary(k => k.Key, v => v.ToList()))
                            {
                                var skuId = sub.Key.SKU_ID;
                                var fromLoc = sub.Key.FROM_LOC;
                                var skuProperty = sub.Key.SKU_PROPERTY;
                                var subModelList = sub.Value.ToList();

                                var iNv = liKuVInventoryList.Where(s => s.OWNER_ID == ownerId &&
                                                s.SKU_ID == skuId && s.SKU_PROPERTY == skuProperty && s.LOC == "LIKU").ToList();
                                // TO_LOC is not part of the match, so tasks with the same source
                                // but a different destination add to the existing line.
                                var detail = _repo.GetByQuery<replenishment_advice_order_detail>(s => s.REPLENISHMENT_ADVICE_ID == newId
                                && s.OWNER_ID == ownerId && s.SKU_ID == skuId && s.SKU_PROPERTY == skuProperty && s.LOC == fromLoc, true, false);
                                if (detail.Any())
                                {
                                    var first = detail.First();
                                    // Only the first matching detail is checked and updated. If it
                                    // is not in status 10 the whole id fails and rolls back.
                                    if ("10" != first.STATUS)
                                    {
                                        throw new BusinessException("当前补货建议单" + newId + ",明细行号为" + first.LINE_ID + "非开放状态，不允许编辑");
                                    }
                                    first.PLAN_QTY += subModelList.Sum(s => s.REP_TASK_QTY).Value;
                                    first.UPDATED_BY = LoginUser.UserID;
                                    first.UPDATED_DATE = DateTime.Now;
                                    _repo.Update(first);
                                }
                                else
                                {
                                    var model = subModelList.First();
                                    // LINE_ID is a string, so it is converted before sorting. A
                                    // string sort would put 9 ahead of 10 and give the wrong
                                    // maximum.
                                    var lineList = _repo.GetByQuery<replenishment_advice_order_detail>(s => s.REPLENISHMENT_ADVICE_ID == newId, true, false)
                                    .OrderByDescending(s => Convert.ToInt32(s.LINE_ID)).ToList();
                                    var line = 0;
                                    if (lineList.Any())
                                    {
                                        line = Convert.ToInt32(lineList.First().LINE_ID);
                                    }
                                    // For example, if the stored maximum is 3 and this loop
                                    // already assigned 4, Max(3, 4) + 1 gives 5 instead of reusing
                                    // 4.
                                    line = Math.Max(line, lastLine);
                                    line++;
                                    lastLine = line;
                                    var insert = new replenishment_advice_order_detail();
                                    insert.WH_ID = whInfo.WH_GID;
                                    insert.REPLENISHMENT_ADVICE_ID = newId;
                                    insert.LINE_ID = line.ToString();
                                    insert.STATUS = "10";
                                    insert.OWNER_ID = ownerId;
                                    insert.SKU_ID = skuId;
                                    insert.SKU_NAME = model.SKU_NAME;
                                    insert.SKU_PROPERTY = skuProperty;
                                    insert.LOC = fromLoc;
                                    insert.TO_LOC = model.TO_LOC;
                                    insert.PLAN_QTY = subModelList.Sum(s => s.REP_TASK_QTY).Value;
                                    if ("080" == model.TO_LOC || "LIKU" == model.TO_LOC)
                                    {
                                        insert.LIKU_INV_QTY = iNv.Sum(s => s.INV_QTY);
                                    }
                                    insert.CREATED_BY = LoginUser.UserID;
                                    insert.CREATED_DATE = DateTime.Now;
                                    insert.UPDATED_BY = LoginUser.UserID;
                                    insert.UPDATED_DATE = DateTime.Now;
                                    _repo.Insert(insert);
                                    // Adding a new line to an order in status 20 moves it to 15.
                                    // An order in any other status keeps it.
                                    if ("20" == advice.REPLENISHMENT_ADVICE_STATUS)
                                    {
                                        advice.REPLENISHMENT_ADVICE_STATUS = "15";
                                    }
                                }
                                // The total grows for every group, whether it was merged into an
                                // existing line or inserted as a new one. The advice row is
                                // updated once per group.
                                advice.TOTAL_MOVE_QTY = subModelList.Sum(s => s.REP_TASK_QTY).Value + advice.TOTAL_MOVE_QTY;
                                advice.UPDATED_BY = LoginUser.UserID;
                                advice.UPDATED_DATE = DateTime.Now;
                                _repo.Update(advice);
                            }
                        }
                        // The unit of work commits first, so its pending changes are written
                        // inside the open transaction before that transaction commits.
                        _unitofWork.Commit(true);
                        Transaction.Commit();
                        r.DATA_ID = item;
                        r.NEW_ID = newId;
                        r.IS_OK = "Y";
                        result.Add(r);
                    }
                    catch (Exception ex)
                    {
                        r.DATA_ID = item;
                        r.IS_OK = "N";
                        r.ERROR_MSG = ex.Message;
                        result.Add(r);
                        LogEx.LogError(ex);
                        Rollback(_unitofWork, Transaction);
                    }
                }
            }
            // The results follow the input order, one per id, repeats included.
            return result;
        }
    }
}
