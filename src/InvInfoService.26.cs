/*
 * Builds inventory adjustment order detail lines in two ways. SaveInvAdjOrder saves an order
 * header through SaveInvAdj inside its own read-committed transaction. For each requested detail
 * it then finds stock rows by owner and SKU, narrowed by any lot, location, LPN or case given, and
 * spreads the requested difference or target quantity over them. It batch-inserts the resulting
 * lines, numbered after the order's existing ones, and reports any failure as an N result after
 * rolling back. SaveInvAdjDetail instead takes quantities keyed by GUID for stock rows already
 * held in session for the order, checks them against availability and SKU life-cycle settings, and
 * updates matching lines or inserts new ones while keeping the header's adjustment and variance
 * totals in step; it reports problems by throwing and commits through the service's shared unit of
 * work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.Log;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Inbound;
using SCM.WMS7.DTO.Interface;
using SCM.WMS7.DTO.Interface.Request;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Print;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Search;
using SCM.WMS7.DTO.Search.InvMoveAdj;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.EmailService;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.Print;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.WebCommon;
using SCM.WMS7.Service.WeiXinService;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Util;
using Quantum.FrameWorkCore.ViewData;
using Quantum.FrameWorkCore.Cache;
using Quantum.Application;
using SCM.WMS7.Service.Common.WebApi;
using SCM.WMS7.Model;
using SCM.WMS7.DTO.Copy;
using Quantum.Framework;
using SCM.RoleManage.DTO;
using System.Data;
using WebUI.ReportDataSources;
using SCM.WMS7.Service.WebIntegration.WebApi;
using SCM.WMS7.Service.CloudPos;
using SCM.WMS7.Service.Plugins;
using SCM.Contract.ConvertValue.Configration;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore.Internal;

namespace SCM.WMS7.Service
{
    public partial class InvInfoService :BaseService,  IOutboundInfoService
    {
        /// <summary>
        /// 保存，新建是提交直接审批
        /// </summary>
        /// <param name="invAdjDTO"></param>
        /// <returns></returns>
        public WebApiResult SaveInvAdjOrder(InvAdjEditDTO invAdjDTO,Quantum.Framework.IWmsWorkContext unity)
        {
            // Collects one message per detail that found no stock at all; these either abort the
            // save, when no line could be built, or are appended to the success result.
            List<string> _invInfoNullMsg = new List<string>();
            // Every adjustment line built from stock rows across all details; mapped to
            // inv_adj_detail entities after the loop.
            List<InventoryAdjQueryDTO> dictPool = new List<InventoryAdjQueryDTO>();//库存池变量
            var unitOfWork = unity.Resolve<UnitOfWork<Model.Models.scmwmsContext>>();
            WHConfigQueryDTO whConfig = unity.Resolve<WHConfigQueryDTO>();
            var _repository = unity.Resolve<CrudRepositoryBase>();
            var _detailRepository = unity.Resolve<CrudRepository<inv_adj_detail>>();
            // Opened before the header is saved so the header, detail lines and operation log
            // commit or roll back together; it is disposed in finally on every path.
            var transaction = unitOfWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted);

            try
            {
              
                // An order with an external move number is refused when an adjustment already
                // carries that number. The blank check trims, but the lookup compares the value as
                // given.
                if (!string.IsNullOrEmpty(invAdjDTO.EXTERNAL_MOVE_ID?.Trim()))
                {
                    var adj = _inv_adjRepository.GetByQuery(s => s.EXTERNAL_MOVE_ID == invAdjDTO.EXTERNAL_MOVE_ID,true).FirstOrDefault();
                    if (adj!=null)
                    {
                        throw new Exception(string.Format(C.R("InvInfoService_000424"), invAdjDTO.EXTERNAL_MOVE_ID));
                    }
                }
                // ADJ_ID is read from the DTO only after this call, and every line built below is
                // attached to that id.
                SaveInvAdj(invAdjDTO, unitOfWork, whConfig);

                var id = invAdjDTO.ADJ_ID;
                var invadjDetList = invAdjDTO.InvAdjDetailList;

                for (int i = 0; i < invadjDetList.Count; i++)//循环明细
                {

                    var invdd = invadjDetList[i];

                    // Stock is matched by owner and SKU first; lot, location, LPN and case each
                    // narrow the query only when supplied, so an empty one matches any value.
                    // AsNoTracking keeps these rows out of the unit of work committed later.
                    IQueryable<inv_lot_loc_lpn_case> whereVInvInfo = _repository.GetQueryableByQuery<inv_lot_loc_lpn_case>(q => q.OWNER_ID == invdd.OWNER_ID && q.SKU_ID == invdd.SKU_ID).AsNoTracking();
                    if (!string.IsNullOrEmpty(invdd.LOT))
                    {
                        whereVInvInfo = whereVInvInfo.Where(w => w.LOT == invdd.LOT);
                    }
                    if (!string.IsNullOrEmpty(invdd.LOC))
                    {
                        whereVInvInfo = whereVInvInfo.Where(w => w.LOC == invdd.LOC);
                    }
                    if (!string.IsNullOrEmpty(invdd.LPN_ID))
                    {
                        whereVInvInfo = whereVInvInfo.Where(w => w.LPN_ID == invdd.LPN_ID);
                    }
                    if (!string.IsNullOrEmpty(invdd.CASE_ID))
                    {
                        whereVInvInfo = whereVInvInfo.Where(w => w.CASE_ID == invdd.CASE_ID);
                    }
                    // Ordering by LOT decides which rows absorb a difference first: the lowest lot
                    // is consumed first.
                    var vinvinfolist = whereVInvInfo.OrderBy(o => o.LOT).ToList();//最终查询查询到的库存信息集合


                    // A detail with no stock rows is skipped with a message instead of failing the
                    // whole order.
                    if (vinvinfolist.Count == 0)
                    {
                        _invInfoNullMsg.Add(C.R("OWNER") + ":" + invdd.OWNER_ID + "," + C.R("货品") + ":" + invdd.SKU_ID + "," + C.R("没有库存记录!"));
                        continue;
                    }

                    // Zero and negative rows are dropped only when at least one positive row
                    // exists; if every row is zero or less, all are kept.
                    if (vinvinfolist.Any(a => a.INV_QTY > 0))   //如果库存大于0，则获取库存大于0的
                    {
                        vinvinfolist = vinvinfolist.Where(w => w.INV_QTY > 0).OrderBy(o => o.LOT).ToList();
                    }
                    List<string> lotIds = vinvinfolist.Select(s => s.LOT).Distinct().ToList();

                    // Attributes for all lots are loaded in one query. The First call below throws
                    // when a stock row's lot has no attribute row, and that failure ends in the
                    // catch.
                    var lotAttrs = _repository.GetByQuery<lot_attribute>(q => lotIds.Contains(q.LOT), true, true);
                    // Target mode: DIFF_QTY of zero with a nonzero ADJ_QTY means every matching
                    // row is aimed at ADJ_QTY, and the remaining-difference bookkeeping is
                    // switched off.
                    bool isTargetQty = invdd.DIFF_QTY == 0 && invdd.ADJ_QTY != 0;
                    //根据sku,loc,lpn,库存sn过滤完成的inv信息集合
                    foreach (var vinvinfo in vinvinfolist)//循环库存明细
                    {
                        // In difference mode the loop stops once the remaining difference reaches
                        // zero. When DIFF_QTY and ADJ_QTY are both zero, it breaks on the first
                        // row and the detail yields no lines.
                        if (!isTargetQty && Math.Abs(invdd.DIFF_QTY) <= 0) break;
                        var dto = new InventoryAdjQueryDTO();
                        // Stock fields are copied onto the line first, then the lot's attributes.
                        dto.Extend(vinvinfo);
                        var lotAttr = lotAttrs.First(f => f.LOT == vinvinfo.LOT);
                        dto.Extend(lotAttr);
                        //计算可用数量
                        decimal availableqty = CommonMethod.GetDecReduce(
                            vinvinfo.INV_QTY, vinvinfo.ALLOCATED_QTY, vinvinfo.PICKED_QTY,
                             vinvinfo.HOLD_QTY,
                                vinvinfo.PUTAWAY_QTY, vinvinfo.TAKEUP_QTY);
                        if (invdd.DIFF_QTY != 0)
                        {
                            // A decrease takes at most each row's available quantity. Example:
                            // DIFF_QTY −10 over rows with 6 then 8 available gives a −6 line with
                            // ADJ_QTY 0, leaving −4. The next row gets DIFF_QTY −4 and ADJ_QTY of
                            // its on-hand minus 4, the remainder becomes 0, and the loop breaks.
                            if (invdd.DIFF_QTY < 0)  //如果差异数小于0  
                            {
                                if ((Math.Abs(invdd.DIFF_QTY) > availableqty))
                                {
                                    // Rows with nothing available produce no line and do not
                                    // reduce the remaining difference.
                                    if (availableqty == 0)   //如果没有可用库存
                                    {
                                        continue;
                                    }

                                    dto.DIFF_QTY = CommonMethod.GetDecValue(availableqty) * -1;
                                    dto.ADJ_QTY = 0;
                                }
                                else
                                {
                                    dto.ADJ_QTY = vinvinfo.INV_QTY + invdd.DIFF_QTY;
                                    dto.DIFF_QTY = invdd.DIFF_QTY;
                                }
                            }
                            else
                            {
                                // An increase lands entirely on the first row, whose ADJ_QTY
                                // becomes on-hand plus the difference. The remainder then drops to
                                // zero, so no other row gets a line.
                                dto.ADJ_QTY = vinvinfo.INV_QTY + invdd.DIFF_QTY;
                                dto.DIFF_QTY = invdd.DIFF_QTY;
                            }
                        }
                        else if (invdd.ADJ_QTY != 0)
                        {
                            // Each row gets its own difference to the target. Example: ADJ_QTY 50
                            // over rows holding 30 and 70 gives lines of +20 and −20.
                            dto.DIFF_QTY = invdd.ADJ_QTY - vinvinfo.INV_QTY;
                        }
                        dto.AVAILABLE_QTY = availableqty;
                        dictPool.Add(dto);
                        // Subtracting each line's difference drives the break at the loop head.
                        // This writes the reduced remainder back into the caller's detail DTO.
                        if (!isTargetQty) invdd.DIFF_QTY = invdd.DIFF_QTY - dto.DIFF_QTY;
                    }

                }
                // Throws only when no detail produced a line and at least one had no stock. If
                // some lines exist, the missing-stock messages go back with the success result.
                // With no lines and no messages, the header still commits alone.
                if (!dictPool.Any() && _invInfoNullMsg.Any())
                    throw new BusinessException(string.Join(",", _invInfoNullMsg.ToArray()));
                var _inv_adj_detailLst = WmsAutoMapper.Mapper.Map<List<InventoryAdjQueryDTO>, List<inv_adj_detail>>(dictPool);
                // Existing lines of this order are read so that new lines continue their
                // numbering.
                List<inv_adj_detail> existadjList = _inv_adj_detailRepository.GetByQuery(q => q.ADJ_ID == id);
                // Numbering continues from the highest existing LINE_ID plus one, or 1 when the
                // order has no lines.
                // Convert.ToInt16 throws once the maximum exceeds 32767.
                var lineID = existadjList.Count > 0 ? Convert.ToInt16(existadjList.Max(a => a.LINE_ID).ToString()) : 0;
                _inv_adj_detailLst.ForEach(a =>
                {
                    a.ADJ_ID = id;
                    lineID++;
                    a.LINE_ID = lineID;//行号加一
                });
                if (_inv_adj_detailLst.Any())
                {
                    _repository.BatchInsert(_inv_adj_detailLst.ToArray());
                }

              

                unity.Resolve<IOperationLogProcessor>().Log(new OperationInfo()
                {
                    BussnessId = invAdjDTO.ADJ_ID,
                    Operation = Operation.NewDetail,
                    OperationModule = OperationModule.ADJUSTMENT,
                    Status = OperationStatus.Success
                });
                // The unit of work is committed before the database transaction it runs in; a
                // failure in either one goes to the catch, which rolls back.
                unitOfWork.Commit(true);
                transaction.Commit();
                // A partial save still returns Y, with the missing-stock messages appended to the
                // success text.
                if (_invInfoNullMsg.Count > 0)
                {
                    return new WebApiResult()
                    {
                        ID = id,
                        EXEC_RESULT = "Y",
                        ERROR_MSG = C.R("InvInfoService_000426") + ",明细部分保存成功，失败信息：" + string.Join(",", _invInfoNullMsg.ToArray())
                    };
                }
                else
                {
                    return new WebApiResult()
                    {
                        ID = id,
                        EXEC_RESULT = "Y",
                        ERROR_MSG = C.R("InvInfoService_000426")
                    };
                }
            }
            catch (Exception ex)
            {
                // Rollback errors are only logged, so the original exception message still reaches
                // the caller in the N result.
                try
                {
                    unitOfWork.Reset();
                    transaction.Rollback();
                }
                catch (Exception _ex)
                {

                    LogEx.LogDebug(_ex.Message);
                }
                return new WebApiResult()
                {
                    EXEC_RESULT = "N",
                    ERROR_MSG = C.R("ReviewService_000049") + ":" + ex.Message.ToString()
                };
            }
            finally
            {
                transaction.Dispose();
            }
        }
        /// <summary>
        /// 保存调整单明细表
        /// </summary>
        /// <param name="adjId">单号</param>
        /// <param name="qtyjson">调整单内容</param>
        public void SaveInvAdjDetail(string adjId, string qtyjson)
        {
            // Lines can be added only to an existing order that has not been reviewed.
            var vMainEntity = _inv_adjRepository.GetByID(adjId);
            if (vMainEntity == null)
            {
                throw new Exception(C.R("InvInfoService_000429"));
            }
            if (vMainEntity.IS_REVIEWED == "Y")
            {
                throw new Exception(C.R("InvInfoService_000430"));
            }
            // Each entry names a cached stock row by GUID and carries the requested adjusted and
            // difference quantities.
            var entityLst = Quantum.FrameWorkCore.JsonEx.JsonConvert.DeserializeObject<List<InvQtyEntity>>(qtyjson);
            if (entityLst == null || !entityLst.Any())
            {
                throw new Exception(C.R("InvInfoService_000431"));
            }
            CacheManager.GetCache();
            // The candidate stock rows are read as JSON from the session entry keyed by
            // InvAdjQueryDTO plus the order number. They must already be stored there before this
            // call.
            List<InventoryAdjQueryWithCasePackageDTO> cacheDTOLst = Quantum.FrameWorkCore.JsonEx.JsonConvert
                .DeserializeObject<List<InventoryAdjQueryWithCasePackageDTO>>(SessionEx.NewInstanceEachCall.GetSession<string>("InvAdjQueryDTO" + adjId).ToString());
            inv_adj_detail inv_adj_detail = null;
            decimal lineId = 0;
            var inv_adj_detailList = _inv_adj_detailRepository.GetByQuery(q => q.ADJ_ID == adjId);
            if (inv_adj_detailList.Count > 0)
            {
                lineId = Convert.ToInt16(inv_adj_detailList.Max(a => a.LINE_ID).ToString()) + 1;
            }
            if (lineId == 0)
            {
                lineId = 1;
            }

            var unity = UnityTool.GetUnityContainer();
            // When this switch is on, the distinct LOT_ATTR01 values of the selected rows are
            // passed to CheckInvAdjDetail before anything is written.
            if (SCM.WMS7.Service.Common.Cache.CacheSysSetting.IsSettingSwitchOn(unity, "SYS-Garbetro-10009", null, false))
            {
                var guids = entityLst.Select(n => n.GUID).ToList();
                var puttyLots = cacheDTOLst.Where(n => guids.Contains(n.GUID)).Select(n => n.LOT_ATTR01).Distinct().ToList();

                CheckInvAdjDetail(unity, puttyLots, adjId);
            }

            var skuRepository = unity.Resolve<CrudRepository<sku>>();
            // Dictionary of life-cycle codes to display values; the setting check below matches
            // entries against both sides.
            var lifeCycle = ((Quantum.FrameWorkCore.WebUI.AttributeTool.IConvertValue)Quantum.Framework.Core.StandardLib.WebUI.AttributeTool.ConvertValueRegister.ResolveConvertValue<IPrivateSysCodeConvert>()).GetConvertDictionary("LifeCycleType");

            List<inv_adj_detail> newDetails = new List<inv_adj_detail>();
            foreach (var entity in entityLst)
            {
                // A GUID missing from the session rows, a negative adjusted quantity, or a
                // decrease larger than the row's AVAILABLE_QTY aborts the whole call.
                InventoryAdjQueryWithCasePackageDTO invDTO = cacheDTOLst.FirstOrDefault(q => q.GUID == entity.GUID);
                if (invDTO == null)
                {
                    throw new Exception(C.R("InvInfoService_000432"));
                }
                if (entity.AdjQty < 0)
                {
                    throw new Exception(C.R("InvInfoService_000433"));
                }
                if (entity.DiffQty < 0 && Math.Abs(entity.DiffQty) > invDTO.AVAILABLE_QTY)
                {
                    throw new Exception(string.Format(C.R("InvInfoService_000434"), invDTO.AVAILABLE_QTY));
                }

                var skuEntity = skuRepository.GetByID(invDTO.SKU_OWNER_ID, invDTO.SKU_ID);
                if (skuEntity != null && !string.IsNullOrWhiteSpace(skuEntity.LIEF_CYCLE))
                {
                    string lifeCycleMsg = string.Empty;
                    var lifeCycleSetting = CacheMethod.GetSetting("SYS-10109", invDTO.SKU_OWNER_ID, unity);
                    // Setting SYS-10109, read per SKU owner, lists blocked life cycles separated
                    // by commas. Each entry may be a code (dictionary key) or a display value.
                    // With entries K1 and N2, a SKU coded K1 matches the first, and a SKU whose
                    // code maps to N2 matches the second. An entry that matches both ways adds the
                    // message twice; all messages are thrown together.
                    if (lifeCycleSetting != null && !string.IsNullOrWhiteSpace(lifeCycleSetting.VALUE))
                    {
                        foreach (var settingValue in lifeCycleSetting.VALUE.Split(','))
                        {
                            if (lifeCycle.ContainsKey(settingValue) && settingValue == skuEntity.LIEF_CYCLE)
                            {
                                string lifeCycleName = lifeCycle.ContainsKey(skuEntity.LIEF_CYCLE) ? lifeCycle[skuEntity.LIEF_CYCLE] : skuEntity.LIEF_CYCLE;
                                lifeCycleMsg += string.Format(C.R("InvInfoService_000435"), invDTO.SKU_ID, lifeCycleName);
                            }
                            if (lifeCycle.ContainsValue(settingValue))
                            {
                                if (lifeCycle.First(x => x.Value == settingValue).Key == skuEntity.LIEF_CYCLE)
                                {
                                    lifeCycleMsg += string.Format(C.R("InvInfoService_000435"), invDTO.SKU_ID, settingValue);
                                }
                            }
                        }
                    }
                    if (!string.IsNullOrEmpty(lifeCycleMsg))
                    {
                        throw new Exception(lifeCycleMsg);
                    }
                }

                // A line already on the order for the same location, lot, LPN and case is updated
                // in place instead of duplicated. Lines created earlier in this call are not found
                // here, because they are inserted only after the loop.
                IList<inv_adj_detail> detailList = _inv_adj_detailRepository.GetByQuery(q => q.ADJ_ID == adjId && q.LOC == invDTO.LOC && q.LOT == invDTO.LOT && q.LPN_ID == invDTO.LPN_ID && q.CASE_ID == invDTO.CASE_ID);
                if (detailList.Count > 0)
                {
                    inv_adj_detail = detailList[0];
                    // The line's old difference is taken out of both header totals before
                    // GetDecPlus combines in the new one, so editing a line again does not pile up
                    // its difference.
                    vMainEntity.TOTAL_ADJ_QTY = CommonMethod.GetDecPlus(vMainEntity.TOTAL_ADJ_QTY - inv_adj_detail.DIFF_QTY, entity.DiffQty);
                    vMainEntity.VARIANCE_SUM = CommonMethod.GetDecPlus(vMainEntity.VARIANCE_SUM - inv_adj_detail.DIFF_QTY, entity.DiffQty);
                    inv_adj_detail.DIFF_QTY = entity.DiffQty;
                    inv_adj_detail.ADJ_QTY = entity.AdjQty;
                    inv_adj_detail.ROW_VERSION = Guid.NewGuid().ToString();
                    _inv_adj_detailRepository.Update(inv_adj_detail);

                }
                else
                {
                    inv_adj_detail = new inv_adj_detail();
                    // Defaults the SKU owner to the stock owner on the cached row before mapping,
                    // so the new line always carries a SKU owner.
                    if (string.IsNullOrEmpty(invDTO.SKU_OWNER_ID))
                    {
                        invDTO.SKU_OWNER_ID = invDTO.OWNER_ID;
                    }
                    SCM.WMS7.DTO.AutoMapper.WmsAutoMapper.Mapper.Map(invDTO, inv_adj_detail);
                    // Stored availability comes from USABLE_QTY, while the check above uses
                    // AVAILABLE_QTY.
                    inv_adj_detail.AVAELABEL_QTY = invDTO.USABLE_QTY;
                    inv_adj_detail.ADJ_ID = adjId;
                    inv_adj_detail.ADJ_STATUS_SC = InvAdjStatus.New;
                    inv_adj_detail.ADJ_QTY = entity.AdjQty;
                    inv_adj_detail.DIFF_QTY = entity.DiffQty;
                    inv_adj_detail.ROW_VERSION = Guid.NewGuid().ToString();
                    inv_adj_detail.ADJ_CONFIRM_QTY = 0;

                    // The line number is set after AutoFillModelData, then advanced for the next
                    // new line in this call.
                    AutoFillModelData(inv_adj_detail);
                    inv_adj_detail.LINE_ID = lineId;
                    lineId = lineId + 1;
                    newDetails.Add(inv_adj_detail);

                    // A new line's difference is added to both header totals.
                    vMainEntity.TOTAL_ADJ_QTY = CommonMethod.GetDecPlus(vMainEntity.TOTAL_ADJ_QTY, inv_adj_detail.DIFF_QTY);
                    vMainEntity.VARIANCE_SUM = CommonMethod.GetDecPlus(vMainEntity.VARIANCE_SUM, inv_adj_detail.DIFF_QTY);
                }
            }
            // New lines get unit-of-measure ids from FullUomId and are then inserted as one batch
            // and committed.
            if (newDetails.Any())
            {
                FullUomId(newDetails);
                _inv_adj_detailRepository.BatchInsert(newDetails.ToArray());
                _punitOfWork.Commit();

            }
            // Computed only after the new lines are committed and before the final commit.
            vMainEntity.TOTAL_SKU_CLASS_COUNT = GetTOTAL_SKU_CLASS_COUNT(adjId);
            AutoFillModelData(vMainEntity);

            operationLog.Log(new OperationInfo()
            {
                BussnessId = adjId,
                Operation = Operation.NewDetail,
                OperationModule = OperationModule.ADJUSTMENT,
                Status = OperationStatus.Success
            });
            _punitOfWork.Commit();
        }
    }
}
