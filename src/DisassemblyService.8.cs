/*
 * Validates and books the putaway of disassembled goods, and checks component receipts against the
 * order's BOM lines and picked quantities. DisassemblyPutawayToConfirm runs its steps inline: it
 * checks the target location, loads open detail lines, creates putaway records for one order,
 * posts inventory movements and commits. The private helpers instead share instance fields:
 * _putawayDto is the input, GetDisassemblyDetail fills _disassemblyDetails, GetAssemblyOrder fills
 * _orders and GetExistPutawayDetails fills _existPutawayDetails. Those fields must be loaded in
 * that order before the quantity checks and the allocation in BuildPorcessDetails read them.
 */
using Quantum.Framework;
using Quantum.Framework.Core.IContracts;
using Quantum.Framework.WorkContext;
using Quantum.Framework.WorkContext.Entity;
using Quantum.FrameworkCore.BaseClass.BusinessLogic;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Common;
using Quantum.FrameWorkCore.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.BasicData.DTO;
using SCM.Basicdata.Model.Models;
using SCM.Common.IService;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Master;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Enums;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.NewWmsCommonService;
using SCM.WMS7.Service.Common.NewWmsCommonService.CommandTran;
using SCM.WMS7.Service.Common.NewWmsCommonService.QueryTran;
using SCM.WMS7.Service.Common.Publish.NewWmsCommonService;
using SCM.WMS7.Service.OperationLog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;

namespace SCM.WMS7.Service
{
    public partial class DisassemblyService : BaseService, SCM.WMS7.Service.IService.IDisassemblyService
    {
        /// <summary>
        /// Throws a BusinessException on the first received line that breaks a rule, so none of the
        /// lines is accepted until all of them pass.
        /// </summary>
        private void CheckReceiveds(List<DisassemblyOrderReceivedReqeustDTO> receiveds)
        {
            // A null or empty list is not an error; there is nothing to check.
            if (receiveds == null || receiveds.Count == 0)
            {
                return;
            }

            if (receiveds.Any(n => n.DISASSEMBLY_QTY <= 0))
            {
                throw new BusinessException(C.R("VAS_000164"));
            }

            // Holds the SKUs already checked, so that a second line for the same component is
            // rejected instead of being counted twice.
            var checkedSku = new List<string>();
            // The ceiling on received components is based on everything picked plus everything
            // already disassembled, summed over PickDetails.
            var totalPickQty = PickDetails.Sum(p => p.PICKED_QTY + p.DISASSEMBLED_QTY);
            foreach (var received in receiveds)
            {
                // Only the first BOM line with this SKU is matched, so each received SKU must
                // appear in the BOM.
                var bomdetail = BomDetails.FirstOrDefault(n => n.SKU_ID == received.SKU_ID);
                if (bomdetail == null)
                {
                    throw new BusinessException(C.R("VAS_000165") + ":" + received.SKU_ID);
                }
                if (checkedSku.Contains(bomdetail.SKU_ID))
                {
                    throw new BusinessException(C.R("VAS_000166") + ":"+ bomdetail.SKU_ID);
                }

                // Example: picked plus disassembled 5 and BOM_QTY 2 gives maxQty 10; with 6
                // already confirmed, receiving 5 makes 11 and throws, and the message shows 4
                // still allowed.
                var maxQty = totalPickQty * bomdetail.BOM_QTY;
                if (bomdetail.DISASSEMBLY_CONFIRM_QTY + received.DISASSEMBLY_QTY > maxQty)
                {
                    throw new BusinessException(string.Format(C.R("VAS_000167"), bomdetail.SKU_ID, received.DISASSEMBLY_QTY, maxQty - bomdetail.DISASSEMBLY_CONFIRM_QTY));
                }

                // A second limit, independent of the pick totals: the line may not exceed
                // DISASSEMBLY_BOM_QTY minus what is already confirmed.
                if (received.DISASSEMBLY_QTY > bomdetail.DISASSEMBLY_BOM_QTY - bomdetail.DISASSEMBLY_CONFIRM_QTY)
                {
                    throw new BusinessException(string.Format(
                        C.R("VAS_000168"), bomdetail.SKU_ID,
                        received.DISASSEMBLY_QTY, bomdetail.DISASSEMBLY_BOM_QTY - bomdetail.DISASSEMBLY_CONFIRM_QTY,
                        bomdetail.DISASSEMBLY_BOM_QTY,
                        bomdetail.DISASSEMBLY_CONFIRM_QTY));
                }

                checkedSku.Add(bomdetail.SKU_ID);
            }
        }

        /// <summary>
        /// Returns a WebApiResult with EXEC_RESULT "N" and a message instead of throwing, for
        /// validation errors and for exceptions raised inside the transaction.
        /// </summary>
        public WebApiResult DisassemblyPutawayToConfirm(DisassemblyPutawayDetailQueryDTO putawayDto)
        {
            if (string.IsNullOrEmpty(putawayDto.TO_LOC))
            {
                return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = C.R("VAS_000086") };
            }
            else
            {
                // The row is looked up by LOC and then compared again with C#'s ordinal,
                // case-sensitive string comparison, so it must match TO_LOC exactly.
                var loc = _repo.Get<location>(q => q.LOC == putawayDto.TO_LOC, false);
                if (loc == null || loc.LOC != putawayDto.TO_LOC)
                {
                    return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = C.R("VAS_000087") };
                }
            }

            var loginInfo = UserContext.GetLoginUser();
            var setting = _unity.Resolve<WHConfigQueryDTO>();
            var invTransRecord = _unity.Resolve<InvTransRecord>();

            var nextNum = _unity.Resolve<NextNumGenService>();

            Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters searchParams = new Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters();

            // The query filters are built from the populated fields of the DTO, mapped onto
            // disassembly_detail.
            CommonMethod.GetSqlWhereByModel<DisassemblyPutawayDetailQueryDTO, disassembly_detail>(searchParams, putawayDto, "");

            // Only lines whose putaway status code is "10" or "20" are taken; lines in any other
            // status are left out of this confirmation.
            searchParams.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem
            {
                Field = "PT_STATUS_SC",
                Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.In,
                Value = new string[] { "10", "20" }
            });

            var putwayDetails = _unitofWork.DataContext.disassembly_detail.Where(searchParams.QueryModel, "").ToList();
            putwayDetails = FilterCloseOrder(putwayDetails);
            CheckLpnInMutliOrder(putwayDetails, putawayDto.TO_LPN_ID);

            if (putwayDetails.Any())
            {
                var ids = putwayDetails.Select(s => s.DISASSEMBLY_ID).Distinct().ToList();

                // An order can be put away only when it is partly or fully disassembled, or
                // already partly put away.
                List<int> orderCanUpdate = new List<int>()
                    { DisassemblyOrderStatus.PartDisassemlby, DisassemblyOrderStatus.Disassemlby, DisassemblyOrderStatus.PartPutaway };

                SysCodeSetting sysCodeService = new SysCodeSetting(SysCodeSetting.ASSEMBLY_STATUS);
                foreach (var id in ids)
                {
                    var assemblyOrder = _repo.GetByID<disassembly_order>(id);
                    if (!orderCanUpdate.Contains(assemblyOrder.DISASSEMBLY_STATUS))
                    {
                        // The error lists the display names of the allowed statuses, joined with
                        // commas.
                        return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = C.R(string.Format(C.R("VAS_000169"), string.Join(", ",orderCanUpdate.Select(p=> sysCodeService.GetDetailName(p.ToString()))))) };
                    }

                    var putawayToAdds = new List<disassembly_putaway_detail>();

                    // Init prepares the order-level state for this id, which later calls such as
                    // UpdateOrderStatus and PutawayDetails work on.
                    Init(id);

                    foreach (var item in putwayDetails)
                    {
                        // Lines that are already closed get no putaway record.
                        if (item.PT_STATUS_SC != PutawayStatus.Closed.ToString())
                        {
                            // Each new record takes a fresh id from the number generator, is
                            // marked Complete at once, and moves the line's stock to TO_LOC while
                            // keeping its LPN and case.
                            var putawaydetail = new disassembly_putaway_detail
                            {
                                WH_ID = item.WH_ID,
                                DISASSEMBLY_PICK_ID = nextNum.GenNextNumStr("DISASSEMBLY_PICK_DETAIL", setting),
                                DISASSEMBLY_ID = item.DISASSEMBLY_ID,
                                LINE_ID = item.LINE_ID,

                                PT_STATUS_SC = PutawayStatus.Complete.ToString(),
                                OWNER_ID = item.OWNER_ID,
                                SKU_OWNER_ID= item.SKU_OWNER_ID,
                                SKU_ID = item.SKU_ID,
                                SKU_NAME = item.SKU_NAME,
                                PUTAWAY_QTY = Convert.ToDecimal(item.DISASSEMBLY_QTY) -
                                              _repo.GetByQuery<disassembly_putaway_detail>(n =>
                                                      n.DISASSEMBLY_ID == item.DISASSEMBLY_ID && n.LINE_ID == item.LINE_ID)
                                                  .Sum(p => p.PUTAWAY_QTY ?? 0),
                                LOC = item.LOC,
                                LPN_ID = item.LPN_ID,
                                CASE_ID = item.CASE_ID,
                                LOT = item.LOT,
                                KEY_LOT = item.KEY_LOT,
                                TO_LOC = putawayDto.TO_LOC,
                                TO_CASE_ID = item.CASE_ID,
                                TO_LPN_ID = item.LPN_ID
                            };

                            // Null fields are normalised and the audit fields are filled in before
                            // the record is added.
                            CommonMethod.ConvertNULL(putawaydetail, true);
                            this.AutoFillModelData(putawaydetail);

                            putawayToAdds.Add(putawaydetail);

                            // The tracked detail line is marked Complete here, and the change is
                            // saved together with the putaway records at commit.
                            item.PT_STATUS_SC = PutawayStatus.Complete.ToString();

                            PutawayDetails.Add(putawaydetail);
                        }
                    }
                    // The putaway rows, the inventory postings, the status update and the
                    // operation log are all kept in one database transaction.
                    using (var tran = _unitofWork.DataContext.Database.BeginTransaction())
                    {
                        try
                        {
                            if(putawayToAdds.Any())
                            {
                                _unitofWork.DataContext.disassembly_putaway_detail.AddRange(putawayToAdds);

                                foreach (var detail in putawayToAdds)
                                {
                                    // Each putaway record is mapped to a putaway task so that the
                                    // inventory procedures can post it. The target lot is the
                                    // source lot, and the task's SKU owner is set from the
                                    // record's OWNER_ID.
                                    var task = WmsAutoMapper.Mapper.Map<disassembly_putaway_detail, putaway_task_detail>(detail);
                                    task.PUTAWAY_QTY = detail.PUTAWAY_QTY;
                                    task.TO_LOT = detail.LOT;
                                    task.TO_KEY_LOT = detail.KEY_LOT;
                                    task.SKU_OWNER_ID = detail.OWNER_ID;
                                    // The stock is posted first as a putaway task ("Y") and then
                                    // as the putaway itself ("N"), with an inventory transaction
                                    // recorded between the two calls.
                                    _invTransRecord.ExecuteSpInventory(_unitofWork, task, "putaway_task_detail", "Y", InvOperationType.PutawayTask, CommonMethod.GetDecValue(detail.PUTAWAY_QTY));

                                    invTransRecord.InsertPutawayInvTrans(_unity, _unitofWork, task);

                                    invTransRecord.ExecuteSpInventory(_unitofWork, task, "putaway_task_detail", "N", InvOperationType.Putaway, CommonMethod.GetDecValue(detail.PUTAWAY_QTY));
                                }
                            }
                            UpdateOrderStatus(DisassemblyOrderStatus.Putaway, true);

                            _operationLogProcessor.UdfLog(new UdfOperationInfo
                            {
                                BussnessId = id,
                                OperationModule = OperationModule.DISASSEMBLY,
                                OperationLog = "#VAS_000170#"
                            });

                            // The unit of work saves its pending changes before the outer
                            // transaction commits, so both are included in the commit.
                            _unitofWork.Commit();
                            tran.Commit();
                            return new WebApiResult { EXEC_RESULT = "Y", ERROR_MSG = C.R("VAS_000090") };
                        }
                        catch (Exception ex)
                        {
                            // On any exception the transaction is rolled back and the exception
                            // message is returned as the error text.
                            tran.Rollback();
                            return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = ex.Message };
                        }
                    }
                }

                return new WebApiResult { EXEC_RESULT = "Y", ERROR_MSG = C.R("VAS_000090") };
            }
            else
            {
                return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = C.R("VAS_000091") };
            }
        }

        /// <summary>
        /// Works on the shared _putawayDto, and replaces TO_LOC with its database form so that
        /// later steps query by that value.
        /// </summary>
        private void CheckLoc()
        {
            if (string.IsNullOrEmpty(_putawayDto.TO_LOC))
            {
                throw new BusinessException(C.R("VAS_000086"));
            }
            else
            {
                try
                {
                    _putawayDto.TO_LOC = CommonMethod.CoventLoc2DbValue(_putawayDto.TO_LOC, _unity);
                }
                catch (Exception)
                {
                    throw new BusinessException(C.R("VAS_000087"));
                }

            }
        }

        private void GetAssemblyOrder()
        {
            var assemblyorderids = _disassemblyDetails.Select(s => s.DISASSEMBLY_ID).Distinct().ToList();
            // Loads every distinct order referenced by the loaded detail lines, so
            // GetDisassemblyDetail must run first.
            _orders = _repo.GetByQuery<disassembly_order>(n => assemblyorderids.Contains(n.DISASSEMBLY_ID), true, false);
        }
        /// <summary>
        /// Applies the same filters and the status codes "10" and "20" as the inline query in
        /// DisassemblyPutawayToConfirm, but takes them from _putawayDto and stores the result in
        /// _disassemblyDetails.
        /// </summary>
        private void GetDisassemblyDetail()
        {
            Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters searchParams = new Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters();

            CommonMethod.GetSqlWhereByModel<DisassemblyPutawayDetailQueryDTO, disassembly_detail>(searchParams, _putawayDto, "");

            searchParams.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem
            {
                Field = "PT_STATUS_SC",
                Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.In,
                Value = new string[] { "10", "20" }
            });

            _disassemblyDetails = _unitofWork.DataContext.disassembly_detail.Where(searchParams.QueryModel, "").ToList();
            _disassemblyDetails = FilterCloseOrder(_disassemblyDetails);
        }

        /// <summary>
        /// Stops the flow with a BusinessException when no detail line is left after the filters.
        /// </summary>
        private void CheckDetails()
        {
            if (!_disassemblyDetails.Any())
            {
                throw new BusinessException(C.R("VAS_000091"));
            }
        }

        private void GetExistPutawayDetails()
        {
            // Depends on _orders, so GetAssemblyOrder must run first. Putaways are loaded for the
            // whole order, not only for the selected lines.
            var assemblyorderids = _orders.Select(n => n.DISASSEMBLY_ID).ToList();
            _existPutawayDetails = _repo.GetByQuery<disassembly_putaway_detail>(n => assemblyorderids.Contains(n.DISASSEMBLY_ID), true, false);
        }

        private void UpdateDetailStatus(disassembly_detail detail, decimal processQty)
        {
            // Complete only when this run's quantity equals what remains exactly. Example:
            // quantity 10 with 4 already put away gives 6; processQty 6 marks Complete, 3 marks
            // Processing. A null DISASSEMBLY_QTY never compares equal, so the line gets
            // Processing.
            detail.PT_STATUS_SC = detail.DISASSEMBLY_QTY - _existPutawayDetails.Where(n => n.DISASSEMBLY_ID == detail.DISASSEMBLY_ID && n.LINE_ID == detail.LINE_ID).Sum(n => n.PUTAWAY_QTY)
                == processQty ? PutawayStatus.Complete.ToString() : PutawayStatus.Processing.ToString();
        }

        /// <summary>
        /// Spreads the requested putaway quantity over the detail lines in list order, filling each
        /// line's remainder before moving to the next.
        /// </summary>
        private void BuildPorcessDetails()
        {
            _processData = new Dictionary<disassembly_detail, decimal>();

            decimal remain2Processd = 0;
            var putwayDetailQty = _putawayDto.PUTAWAY_QTY;

            foreach (var assemblyDetail in _disassemblyDetails)
            {
                // The remainder is the line quantity minus existing putaways for that order and
                // line; a null result counts as zero.
                remain2Processd = (assemblyDetail.DISASSEMBLY_QTY - _existPutawayDetails.Where(n => n.DISASSEMBLY_ID == assemblyDetail.DISASSEMBLY_ID && n.LINE_ID == assemblyDetail.LINE_ID).Sum(n => n.PUTAWAY_QTY)).GetValueOrDefault();
                if (remain2Processd == 0)
                {
                    continue;
                }

                // Example: a request of 7 over lines with 5 and 4 remaining gives 5 to the first
                // line and 2 to the second.
                var currentProcessQty = remain2Processd >= putwayDetailQty ? putwayDetailQty.Value : remain2Processd;

                _processData.Add(assemblyDetail, currentProcessQty);

                putwayDetailQty = CommonMethod.GetDecReduce(putwayDetailQty, currentProcessQty);

                // Once the whole request is allocated, later lines get no entry in _processData.
                if (putwayDetailQty == 0)
                {
                    break;
                }
            }
        }

        private void CheckPutawayQty()
        {
            decimal existPutawayQty = 0;
            // Adds up existing putaways for every selected line, counting a null PUTAWAY_QTY as
            // zero.
            _disassemblyDetails.ForEach(n => existPutawayQty += _existPutawayDetails.Where(p => p.DISASSEMBLY_ID == n.DISASSEMBLY_ID && p.LINE_ID == n.LINE_ID).Sum(p => p.PUTAWAY_QTY ?? 0));

            // Example: lines of 10 and 6 with 4 already put away leave 12, so a request of 13 is
            // rejected while 12 passes.
            if (_disassemblyDetails.Sum(n => n.DISASSEMBLY_QTY) - existPutawayQty < _putawayDto.PUTAWAY_QTY)
            {
                throw new BusinessException("上架数量大于可上架数量");
            }
        }

        /// <summary>
        /// The detail line lineId of the disassembly order disassemblyId (tracked, so changes are
        /// saved with the commit), or null when there is none.
        /// </summary>
        private disassembly_detail GetDisassemblyDetail(string disassemblyId, decimal? lineId)
        {
            return _repo.Get<disassembly_detail>(d => d.DISASSEMBLY_ID == disassemblyId && d.LINE_ID == lineId);
        }

        /// <summary>
        /// The BOM line lineId of the disassembly order disassemblyId (tracked, so changes are
        /// saved with the commit), or null when there is none.
        /// </summary>
        private disassembly_bom_detail GetDisassemblyBOMDetail(string disassemblyId, decimal lineId)
        {
            return _repo.Get<disassembly_bom_detail>(d => d.DISASSEMBLY_ID == disassemblyId && d.LINE_ID == lineId);
        }
    }
}
