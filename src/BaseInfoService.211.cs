/*
 * Turns finished waves of the configured shipping order types into inventory move orders, one per
 * wave, and flags the wave and its orders once the work is done. MoveOrderByWave narrows each wave
 * in steps: its wave details, then orders of a wanted type, then order UDF rows not yet flagged as
 * moved. It then either reuses a move whose external id is the wave id, or creates a move header,
 * sums order lines per owner and SKU into move details, completes the move and, for waves with
 * IS_PRINT_ORDERINVOICE "N", allocates it. All work shares one unit of work resolved from the
 * warehouse container, each wave commits separately, and problems inside the scan become
 * SyncResult rows instead of exceptions.
 */
using Autofac;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Common;
using SCM.Contract.FileService;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Create;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Import;
using SCM.WMS7.DTO.Models;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Common;
using SCM.WMS7.Model.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.Models.CustomModel;
using SCM.WMS7.Service;
using SCM.WMS7.Service.BaseInfo.Sku;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.FileService.Helper;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Retrieval;
using SCM.WMS7.Service.Tools;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {

        /// <summary>
        /// 波次WCS后工单生成移动单
        /// </summary>
        /// <param name="orderType">订单类型</param>
        /// <param name="waveCreatedMin">等待N分钟，避免上架数据不一致</param>
        /// <param name="wh"></param>
        public List<SyncResult> MoveOrderByWave(string orderType, int waveCreatedMin, string LocUsage, WHConfigQueryDTO wh)
        {
            // Collects every outcome row. One wave can add several rows, for example two in the
            // reuse branch, or allocation rows plus a final success row.
            List<SyncResult> dResult = new List<SyncResult>();
            // The container is scoped to the warehouse, and wh is passed by reference. The WH_GID
            // used later for numbering and the move header is whatever the call leaves in wh.
            var uContext = UnityTool.GetUnityContainer(ref wh);
            var uow = uContext.Resolve<UnitOfWork<scmwmsContext>>();
            var func = uContext.Resolve<SCM.WMS7.Service.Inv.InvFunction>();
            var crud = uContext.Resolve<CrudRepositoryBase>();
            // With EF Core's automatic change detection off, edited entities are handed to
            // crud.Update explicitly before each commit.
            uow.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
            // Takes a comma-separated list of order types and drops empty pieces, so "A,,B," gives
            // A and B. This runs outside the try, so a null orderType throws to the caller instead
            // of becoming a result row.
            List<string> ordertypes = orderType.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            try
            {
                // Example: with waveCreatedMin 30 at 10:00, only waves created before 09:30 are
                // scanned.
                DateTime dateTimeAgo = DateTime.Now.AddMinutes(-1 * waveCreatedMin);

                //扫描 N分钟前完成并未生成WCS移动单的波次
                List<wave> waves = crud.GetByQuery<wave>(s => s.WAVE_STATUS_SC == "10" && s.CREATED_DATE < dateTimeAgo);
                // If no wave matches, a single failure row is returned.
                if (waves != null && waves.Count > 0)
                {
                    foreach (wave wave in waves)
                    {
                        //波次UDF10=Y 表示移动单已生成
                        if (wave.WAVE_UDF10 == "Y") continue;
                        //判断波段单
                        List<wave_detail> waveDetails = crud.GetByQuery<wave_detail>(s => s.WAVE_ID == wave.WAVE_ID);
                        // Waves without details are skipped silently, with no result row and no
                        // flag.
                        if (waveDetails == null || waveDetails.Count == 0) continue;
                        // Several details can point to the same order, so the ids are deduplicated
                        // before the order query.
                        List<string> waveDetailOrderIds = waveDetails.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                        //判断是否是WCS订单
                        List<shipping_order> shippingOrder = crud.GetByQuery<shipping_order>(s => waveDetailOrderIds.Contains(s.SHIPPING_ORDER_ID) && ordertypes.Contains(s.ORDER_TYPE_SC));
                        // Only orders whose ORDER_TYPE_SC is in the configured list count. A wave
                        // with none of them is skipped without a row.
                        if (shippingOrder == null || shippingOrder.Count == 0) continue;
                        // Only the matching orders are passed on, so orders of other types in the
                        // same wave are never moved or flagged.
                        List<string> typeValidOrderIds = shippingOrder.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                        //检查UDF20是否
                        List<shipping_udf> shippingUDFs = crud.GetByQuery<shipping_udf>(s => typeValidOrderIds.Contains(s.SHIPPING_ORDER_ID) && s.SO_UDF20 != "Y");
                        // Orders whose SO_UDF20 is already "Y" drop out here. Only orders still
                        // unflagged feed the move lines below and get flagged at the end.
                        if (shippingUDFs == null || shippingUDFs.Count == 0) continue;
                        List<string> _unMoveOrderIds = shippingUDFs.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();

                        //shipping_udf.so_udf1 波段拣货单的任务编号，便于从W/S中的波段拣货单追溯到WMS
                        var numList = shippingUDFs.Select(s => s.SO_UDF1).Distinct().Take(3).ToList();
                        // Builds the task-number text from at most three distinct SO_UDF1 values,
                        // in the order they are enumerated.
                        var taskNum = "";
                        foreach(var n in numList)
                        {
                            taskNum += $"{n},";
                        }
                        // Removes the trailing comma, so T1,T2,T3,T4 becomes "T1,T2,T3".
                        // shippingUDFs is non-empty at this point, so taskNum always has at least
                        // one character.
                        taskNum = taskNum.Substring(0, taskNum.Length - 1);
                        //生成移动单=已签派
                        try
                        {
                            // A move whose EXTERNAL_MOVE_ID equals the wave id means this wave was
                            // already turned into a move. The wave is then only flagged instead of
                            // getting a second move.
                            inv_move re = crud.GetByQuery<inv_move>(s => s.EXTERNAL_MOVE_ID == wave.WAVE_ID).FirstOrDefault();
                            if (re is not null)
                            {
                                dResult.Add(new()
                                {
                                    WH_ID = "",
                                    DATA_ID = wave.WAVE_ID,
                                    DATA_LINE_ID = "",
                                    LOG_ID = re.MOVE_ID,
                                    IS_OK = "Y",
                                    ERROR_MSG = string.Format(C.R("WebApiService_000300"), wave.WAVE_ID, re.MOVE_ID)
                                });
                                //更新状态
                                wave.WAVE_UDF10 = "Y";
                                wave.UPDATED_DATE = DateTime.Now;
                                crud.Update(wave);
                                // Only the wave flag is written in this branch; the shipping UDF
                                // rows keep their current SO_UDF20 value.
                                uow.Commit(true);
                                dResult.Add(new()
                                {
                                    WH_ID = "",
                                    DATA_ID = wave.WAVE_ID,
                                    DATA_LINE_ID = "",
                                    LOG_ID = re.MOVE_ID,
                                    IS_OK = "Y",
                                    ERROR_MSG = C.R("WebApiService_000301")
                                });
                                continue;
                            }
                            // Draws the next INV_MOVE number for this warehouse. It becomes both
                            // the move id and the LOG_ID of the result rows.
                            var moveId = NextNumGenService.GetInstance().GenNextNumStr("INV_MOVE", wh.WH_GID);
                            // The move starts as New with fixed mode, type and reason codes. The
                            // wave id goes into EXTERNAL_MOVE_ID, which the reuse check above
                            // looks up.
                            InvMoveEditDTO dto = new ()
                            {
                                WH_ID = wh.WH_GID,
                                OWNER_ID = wave.OWNER_ID,
                                MOVE_ID = moveId,
                                MOVE_STATUS_SC = InvMoveStatus.New,
                                MOVE_MODE_SC = "OrderMove",
                                MOVE_TYPE_SC = "WcsOrder",
                                MOVE_REASON_SC = "Optimize",
                                EXTERNAL_MOVE_ID = wave.WAVE_ID,
                                MOVE_UDF1 = taskNum,
                                MOVE_DATE = DateTime.Now
                            };
                            // Saves the move header through the same container and unit of work as
                            // the rest of this wave.
                            _invInfoService.SaveInvMoveComfirm(dto, uContext, uow, 10, true);
                            List<InvMoveDetailEditDTO> invMoveDetails = new();
                            //生成移动单明细
                            //获取未处理订单明细
                            List<ShippingOrderDetailQueryDTO> dtos = new List<ShippingOrderDetailQueryDTO>();
                            // Reads order lines from the view, only for orders that were still
                            // unflagged.
                            List<v_shipping_detail_list> v_shippings = crud.GetByQuery<v_shipping_detail_list>(s => _unMoveOrderIds.Contains(s.SHIPPING_ORDER_ID));
                            foreach (var tem in v_shippings)
                            {
                                var dTo = new ShippingOrderDetailQueryDTO();
                                // Copies each view row into a query DTO so the lines can be
                                // grouped by their DTO fields.
                                WmsAutoMapper.Mapper.Map(tem, dTo);
                                dtos.Add(dTo);
                            }
                            // With no order lines the wave is skipped without a result row and
                            // without flags, so a later run looks at it again.
                            if (dtos == null || dtos.Count < 1) continue;
                            //按货主+SKU汇总 
                            var groupResults = dtos.GroupBy(t => new { t.OWNER_ID, t.SKU_ID, t.SKU_NAME, t.PACK_ID, t.PACK_QTY,t.UOM_ID }).Select(g => new
                            {
                                g.Key.OWNER_ID,
                                g.Key.SKU_ID,
                                g.Key.SKU_NAME,
                                g.Key.PACK_ID,
                                g.Key.PACK_QTY,
                                g.Key.UOM_ID,
                                Sum = g.Sum(t => t.ORIGINAL_QTY)
                            }).ToList();
                            // One detail is built per group. Example: two orders with the same
                            // owner, SKU, name, pack and UOM and ORIGINAL_QTY 5 and 3 give one
                            // detail with MOVE_QTY 8.
                            foreach (var sku in groupResults)
                            {
                                //按汇总行生成移动单明细
                                InvMoveDetailEditDTO det = new InvMoveDetailEditDTO();
                                det.MOVE_ID = dto.MOVE_ID;
                                // The source location is left empty and the target location is the
                                // fixed value "TOLOC".
                                det.LOC = "";
                                det.OWNER_ID = sku.OWNER_ID;
                                det.SKU_ID = sku.SKU_ID;
                                det.SKU_NAME = sku.SKU_NAME;
                                det.PACK_ID = sku.PACK_ID;
                                det.PACK_QTY = sku.PACK_QTY;
                                det.UOM_ID = sku.UOM_ID;
                                // The summed quantity goes through CommonMethod.GetDecValue to
                                // become the detail's move quantity.
                                det.MOVE_QTY = CommonMethod.GetDecValue(sku.Sum);
                                det.TO_LOC = "TOLOC";
                                det.MOVE_STATUS_SC = InvMoveStatus.New;
                                det.SKU_PROPERTY = "OK";
                                invMoveDetails.Add(det);
                            }
                            //尝试完成
                            string errMsg = _invInfoService.SaveInvMoveComplated(invMoveDetails, uContext, uow, "Y", "Y");
                            // An empty error string from SaveInvMoveComplated means the details
                            // were saved and the move completed.
                            SyncResult r0 = new SyncResult();
                            if (string.IsNullOrEmpty(errMsg))
                            {
                                r0.DATA_ID = wave.WAVE_ID;
                                r0.LOG_ID = dto.MOVE_ID;
                                r0.IS_OK = "Y";
                                dResult.Add(r0);
                            }
                            else
                            {
                                r0.ERROR_MSG = errMsg;
                                r0.IS_OK = "N";
                                dResult.Add(r0);
                                // Detaches everything tracked for this wave, so the next wave's
                                // commit does not save its half-done changes. The wave stays
                                // unflagged.
                                uow.DataContext.ChangeTracker.Clear();
                                continue;
                            }
                            // Allocation runs only when the wave's IS_PRINT_ORDERINVOICE is "N".
                            // Any other value goes straight to flagging.
                            if (wave.IS_PRINT_ORDERINVOICE == "N")
                            {
                                List<SyncResult> syncResults = _invInfoService.ZalnolorMoveAllocate(uContext, uow, dto.MOVE_ID, LocUsage);
                                dResult.AddRange(syncResults);
                                // The allocation work is committed before UpdateInvMoveStatus is
                                // called; that call receives wh rather than this unit of work.
                                uow.Commit(true);
                                string syncRes = func.UpdateInvMoveStatus(dto.MOVE_ID, InvMoveStatus.Allocated, true, wh, true);
                                // A non-empty return from the status update is reported as a
                                // failure row, but the wave and its orders are still flagged
                                // below.
                                if (!string.IsNullOrEmpty(syncRes))
                                {
                                    dResult.Add(new SyncResult() 
                                    { 
                                        WH_ID = "", 
                                        DATA_ID = dto.EXTERNAL_MOVE_ID, 
                                        LOG_ID = dto.MOVE_ID, 
                                        DATA_LINE_ID = "", 
                                        IS_OK = "N", 
                                        ERROR_MSG = C.R("VAS_000273") +","+ C.R("VAS_000274") +":"+ syncRes
                                    });
                                }
                            }
                            //更新波次
                            wave.WAVE_UDF10 = "Y";
                            // Setting WAVE_UDF10 to "Y" makes later runs skip this wave at the
                            // first check in the loop.
                            wave.UPDATED_DATE = DateTime.Now;
                            crud.Update(wave);
                            //更新状态
                            foreach (var tem in shippingUDFs)
                            {
                                // Flagging each order UDF row keeps these orders out of any later
                                // move, including for a wave that shares them.
                                tem.SO_UDF20 = "Y";
                                tem.UPDATED_DATE = DateTime.Now;
                                crud.Update(tem);
                            }
                            // One commit saves the wave flag and all order flags together.
                            uow.Commit(true);
                            //生成成功
                            dResult.Add(new()
                            {
                                WH_ID = "",
                                DATA_ID = wave.WAVE_ID,
                                DATA_LINE_ID = "",
                                LOG_ID = dto.MOVE_ID,
                                IS_OK = "Y",
                                ERROR_MSG = C.R("WebApiService_000301")
                            });

                        }
                        catch (Exception efx)
                        {
                            // Clears pending changes from the failed wave so they are not
                            // committed with the next one. The loop then continues with the next
                            // wave.
                            uow.DataContext.ChangeTracker.Clear();
                            dResult.Add(new()
                            {
                                WH_ID = "",
                                DATA_ID = wave.WAVE_ID,
                                DATA_LINE_ID = "",
                                LOG_ID = "",
                                IS_OK = "N",
                                ERROR_MSG = string.Format(C.R("WebApiService_000297"), efx.Message.ToString())
                            });
                            continue;
                        }
                    }
                }
                else
                {
                    //无数据
                    SyncResult rrr = new SyncResult();
                    // This message is the literal key text and is not passed through C.R.
                    rrr.ERROR_MSG = string.Format("WebApiService_000302。");
                    rrr.IS_OK = "N";
                    dResult.Add(rrr);
                }
            }
            catch (Exception ex)
            {
                // Reached when an error escapes the per-wave handling, for example from the wave
                // query itself. Rows gathered so far are kept.
                dResult.Add(new()
                {
                    WH_ID = "",
                    DATA_ID = "",
                    DATA_LINE_ID = "",
                    LOG_ID = "",
                    IS_OK = "N",
                    ERROR_MSG = string.Format(C.R("WebApiService_000299"), ex.Message.ToString())
                });
            }
            // Returns all rows. Callers read IS_OK on each row instead of relying on exceptions.
            return dResult;
        }

        /// <summary>
        /// Sets SO_UDF20 to "Y" on one order's UDF row, looked up by the order id. It does not
        /// commit, so the caller's unit of work decides when the change is saved.
        /// </summary>
        private void UpdateShippingudf(CrudRepositoryBase crud, shipping_order shOrder)
        {
            var udf = crud.GetByID<shipping_udf>(shOrder.SHIPPING_ORDER_ID);
            udf.SO_UDF20 = "Y";
            udf.UPDATED_DATE = DateTime.Now;
            crud.Update(udf);
        }

        /// <summary>
        /// Keeps the given lot attribute DTO on this instance, so later calls on the same service
        /// object read it from the field.
        /// </summary>
        public void SetLotAttribute(LotAttributeApiDTO lotAttribute)
        {
            _lotAttribute = lotAttribute;
        }
    }
}
