/*
 * Puts assembled goods from assembly order lines away to a target location and posts the matching
 * inventory movements. AssemblyPutawayToConfirm runs the whole flow inline: it checks the
 * location, loads the open lines that match the request and checks the order status. It then
 * builds one putaway record per line and, inside a database transaction, writes the records, moves
 * inventory, sets the order status and logs the operation. The private helpers share instance
 * fields and report failure by throwing BusinessException. GetAssemblyDetail fills
 * _assemblyDetails, GetAssemblyOrder needs that list, GetExistPutawayDetails needs _orders, and
 * CheckPutawayQty, BuildPorcessDetails and UpdateDetailStatus all read _existPutawayDetails.
 */
using Dapper;
using Microsoft.EntityFrameworkCore;
using Quantum.Applications.Services;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.DataStroage;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.OperationLog;
using System;
using System.Collections.Generic;
using System.Linq;
namespace SCM.WMS7.Service
{
    public partial class AssemblyService : VAS.BaseVasService, IService.IAssemblyService,IHasGenerateLot
    {
        /// <summary>
        /// Returns EXEC_RESULT "Y" or "N" with a localized message instead of throwing; only
        /// failures inside the transaction report the raw exception message.
        /// </summary>
        public WebApiResult AssemblyPutawayToConfirm(AssemblyPutawayDetailQueryDTO putawayDto)
        {
            // An empty target location is rejected before any database access.
            if (string.IsNullOrEmpty(putawayDto.TO_LOC))
            {
                return new WebApiResult
                {
                    EXEC_RESULT = "N",
                    ERROR_MSG = C.R("VAS_000086")
                };
            }

            // The lookup result is compared again, so either a missing row or a non-matching LOC
            // gives the same VAS_000087 failure.
            var toLocation = _repo.Get<location>(q => q.LOC == putawayDto.TO_LOC);
            if (toLocation == null || toLocation.LOC != putawayDto.TO_LOC)
            {
                return new WebApiResult
                {
                    EXEC_RESULT = "N",
                    ERROR_MSG = C.R("VAS_000087")
                };
            }

            var userContext=UserContext.GetLoginUser();

            // whConfig is only passed to the number generator that issues each new
            // ASSEMBLY_PICK_ID.
            var whConfig = _unity.Resolve<WHConfigQueryDTO>();
            var invTransRecord = _unity.Resolve<InvTransRecord>();
            var nextNumService = _unity.Resolve<NextNumGenService>();

            //仅查询指定记录
            var searchParameters = new SearchParameters();
            // Builds the filter from the DTO's fields against assembly_detail, then narrows it to
            // lines whose PT_STATUS_SC code is "10" or "20".
            searchParameters.GetSqlWhereByModel<AssemblyPutawayDetailQueryDTO, assembly_detail>(putawayDto);
            var conds = searchParameters.QueryModel.Items;
            conds.Add(new ConditionItem
            {
                Field = "PT_STATUS_SC",
                Method = QueryMethod.In,
                Value = new string[] { "10", "20" }
            });

            // The lines come from the tracked context, so the PT_STATUS_SC changes made in the
            // loop below are saved by the later unit-of-work commit.
            var details = _unitofWork.DataContext.assembly_detail.Where(searchParameters.QueryModel).ToList();

            //过滤关闭订单
            details = FilterCloseOrder(details);

            //检查整板是否有重复上架的情况
            CheckLpnInMutliOrder(details, putawayDto.TO_LPN_ID);
                      

            // When no open line matches, control skips to the final VAS_000091 failure.
            if (details.Any())
            {
                var assemblyIds = details.Select(s => s.ASSEMBLY_ID).Distinct().ToList();
                // The order must be in one of these three states before anything is written.
                var canPutawayStatus = new List<int>
                {
                    AssemblyOrderStatus.PartAssemlby,
                    AssemblyOrderStatus.Assemlby,
                    AssemblyOrderStatus.PartPutaway
                };
                // Used only to turn the allowed status codes into display names for the error
                // message.
                var sysCodeService = new SysCodeSetting(SysCodeSetting.ASSEMBLY_STATUS);
                foreach (var assemblyId in assemblyIds)
                {
                    var assemblorder = _repo.GetByID<assembly_order>(assemblyId);
                    if (!canPutawayStatus.Contains(assemblorder.ASSEMBLY_STATUS))
                    {
                        return new WebApiResult
                        {
                            EXEC_RESULT = "N",
                            ERROR_MSG = 
                                C.R(string.Format(C.R("VAS_000088"),
                                    string.Join(",",
                                        canPutawayStatus.Select(p => sysCodeService.GetDetailName(p.ToString())))))
                        };
                    }

                    Init(assemblyId);

                    #region 循环插入
                    var putawayDetailList = new List<assembly_putaway_detail>();
                    foreach (var detail in details)
                    {
                        // Closed lines produce no putaway record and keep their status.
                        if (detail.PT_STATUS_SC == PutawayStatus.Closed.ToString())
                        {
                            continue;
                        }
                        // PUTAWAY_QTY is the line's assembled quantity minus everything already
                        // put away for the same order and line, with null quantities counted as 0.
                        // For example, 100 assembled with earlier records of 30 and 20 gives 50.
                        // Goods keep their case, LPN and lot; only the location changes to TO_LOC.
                        var putawayDetail= new assembly_putaway_detail
                        {
                            WH_ID = detail.WH_ID,
                            ASSEMBLY_PICK_ID =
                                nextNumService.GenNextNumStr("ASSEMBLY_PICK_DETAIL", whConfig),
                            ASSEMBLY_ID = detail.ASSEMBLY_ID,
                            LINE_ID = detail.LINE_ID,
                            PT_STATUS_SC = PutawayStatus.Complete.ToString(),
                            OWNER_ID = detail.OWNER_ID,
                            SKU_OWNER_ID = detail.SKU_OWNER_ID,
                            SKU_ID = detail.SKU_ID,
                            SKU_NAME = detail.SKU_NAME,

                            PUTAWAY_QTY = Convert.ToDecimal(detail.ASSEMBLY_QTY) -
                                          _repo.GetByQuery<assembly_putaway_detail>(n =>
                                                  n.ASSEMBLY_ID == detail.ASSEMBLY_ID && n.LINE_ID == detail.LINE_ID)
                                              .Sum(p => p.PUTAWAY_QTY ?? 0),
                            LOC = detail.LOC,
                            LPN_ID = detail.LPN_ID,
                            CASE_ID = detail.CASE_ID,
                            LOT = detail.LOT,
                            KEY_LOT = detail.KEY_LOT,

                            TO_LOC = putawayDto.TO_LOC,
                            TO_CASE_ID = detail.CASE_ID,
                            TO_LPN_ID = detail.LPN_ID,
                        };
                        putawayDetail.ConvertNULL();
                        AutoFillModelData(putawayDetail);
                        putawayDetailList.Add(putawayDetail);
                        // The source line is marked Complete in the tracked entity, and the
                        // unit-of-work commit below persists it. The remaining open quantity
                        // counts as put away in one step.
                        detail.PT_STATUS_SC = PutawayStatus.Complete.ToString();
                    }
                    #endregion

                    // The inserts, inventory procedures, status update and log share one
                    // transaction, so an exception in any of them rolls all of them back.
                    using (var transaction = _unitofWork.DataContext.Database.BeginTransaction())
                    {
                        try
                        {
                            // With nothing to insert, the order status is still updated and the
                            // log still written.
                            if (putawayDetailList.Any())
                            {
                                _unitofWork.DataContext.assembly_putaway_detail.AddRange(putawayDetailList);
                                // The new records are also kept in PutawayDetails as well as being
                                // added to the context.
                                PutawayDetails.AddRange(putawayDetailList);

                                foreach (var putawayDetail in putawayDetailList)
                                {
                                    // After mapping, quantity and target lot are set explicitly,
                                    // so the target lot equals the source lot.
                                    var putawayTaskDetail = WmsAutoMapper.Mapper.Map<assembly_putaway_detail, putaway_task_detail>(putawayDetail);
                                    putawayTaskDetail.PUTAWAY_QTY = putawayDetail.PUTAWAY_QTY;
                                    putawayTaskDetail.TO_LOT = putawayDetail.LOT;
                                    putawayTaskDetail.TO_KEY_LOT = putawayDetail.KEY_LOT;

                                    // Each record drives three inventory steps in this order, all
                                    // for the same quantity: a PutawayTask stored-procedure call
                                    // flagged "Y", an inventory transaction insert, then a Putaway
                                    // call flagged "N".
                                    invTransRecord.ExecuteSpInventory(_unitofWork, putawayTaskDetail,
                                        "putaway_task_detail", "Y",
                                        InvOperationType.PutawayTask,
                                        CommonMethod.GetDecValue(putawayDetail.PUTAWAY_QTY));

                                    invTransRecord.InsertPutawayInvTrans(_unity, _unitofWork, putawayTaskDetail, 0);

                                    invTransRecord.ExecuteSpInventory(_unitofWork, putawayTaskDetail,
                                        "putaway_task_detail", "N",
                                        InvOperationType.Putaway,
                                        CommonMethod.GetDecValue(putawayDetail.PUTAWAY_QTY));

                                }
                            }

                            // The status passed is Putaway regardless of how much was put away in
                            // this call.
                            UpdateOrderStatus(AssemblyOrderStatus.Putaway, true);
                            _operationLogProcessor.UdfLog(new UdfOperationInfo
                            {
                                BussnessId = assemblorder.ASSEMBLY_ID,
                                OperationModule = OperationModule.ASSEMBLY,
                                OperationLog = "#VAS_000089#"
                            });


                            // Pending context changes are saved first so that they fall inside the
                            // open database transaction before it commits.
                            _unitofWork.Commit();
                            transaction.Commit();
                            return new WebApiResult
                            {
                                EXEC_RESULT = "Y",
                                ERROR_MSG = C.R("VAS_000090")
                            };
                        }
                        catch (Exception ex)
                        {
                            // Any failure rolls back the database work and returns the exception
                            // text as the error message.
                            transaction.Rollback();
                            return new WebApiResult
                            {
                                EXEC_RESULT = "N",
                                ERROR_MSG = ex.Message
                            };
                        }
                    }
                }

                return new WebApiResult
                {
                    EXEC_RESULT = "Y",
                    ERROR_MSG = C.R("VAS_000090")
                };
            }
            // No open, non-closed line matched the request.
            return new WebApiResult
            {
                EXEC_RESULT = "N",
                ERROR_MSG = C.R("VAS_000091")
            };
        }

        /// <summary>
        /// Validates the target location and rewrites _putawayDto.TO_LOC in place with its
        /// converted database value. Any conversion exception is reported as the same
        /// invalid-location error.
        /// </summary>
        private void CheckLoc()
        {
            if (string.IsNullOrEmpty(_putawayDto.TO_LOC))
            {
                throw new BusinessException(C.R("VAS_000086"));
            }

            try
            {
                _putawayDto.TO_LOC = _putawayDto.TO_LOC.CoventLoc2DbValue(_unity);
            }
            catch (Exception )
            {
                throw new BusinessException(C.R("VAS_000087"));
            }
        }

        /// <summary>
        /// Loads every order referenced by the already loaded lines; each order id is queried once.
        /// </summary>
        private void GetAssemblyOrder()
        {
            var assemblyorderids = _assemblyDetails.Select(s => s.ASSEMBLY_ID).Distinct().ToList();
            _orders = _repo.GetByQuery<assembly_order>(n => assemblyorderids.Contains(n.ASSEMBLY_ID));
        }

        /// <summary>
        /// Throws, with the allowed status names joined by commas, when _assemblyOrder is not in an
        /// allowed state.
        /// </summary>
        private void CheckOrderStatus(List<int> canPutawayStatus, SysCodeSetting sysCodeService)
        {
            if (!canPutawayStatus.Contains(_assemblyOrder.ASSEMBLY_STATUS))
            {
                throw new BusinessException(C.R(string.Format(C.R("VAS_000088"),
                                    string.Join(",",
                                        canPutawayStatus.Select(p => sysCodeService.GetDetailName(p.ToString()))))));
            }
        }

        /// <summary>
        /// Applies the same filter as the public method, with lines limited to status codes "10"
        /// and "20" and closed orders removed, but stores the result in _assemblyDetails.
        /// </summary>
        private void GetAssemblyDetail()
        {
            //仅查询指定记录
            var searchParameters = new SearchParameters();
            searchParameters.GetSqlWhereByModel<AssemblyPutawayDetailQueryDTO, assembly_detail>(_putawayDto);
            var conds = searchParameters.QueryModel.Items;
            conds.Add(new ConditionItem
            {
                Field = "PT_STATUS_SC",
                Method = QueryMethod.In,
                Value = new string[] { "10", "20" }
            });

            _assemblyDetails = _unitofWork.DataContext.assembly_detail.Where(searchParameters.QueryModel).ToList();
            _assemblyDetails = FilterCloseOrder(_assemblyDetails);
        }

        /// <summary>
        /// Stops the flow with VAS_000091 when no line is left to put away.
        /// </summary>
        private void CheckDetails()
        {
            if (!_assemblyDetails.Any())
            {
                throw new BusinessException(C.R("VAS_000091"));
            }
        }

        /// <summary>
        /// Collects existing putaway records for all lines of the loaded orders, not only the
        /// selected lines; callers match them by order and line.
        /// </summary>
        private void GetExistPutawayDetails()
        {
            var assemblyorderids = _orders.Select(n => n.ASSEMBLY_ID).ToList();
            _existPutawayDetails =
                _repo.GetByQuery<assembly_putaway_detail>(n => assemblyorderids.Contains(n.ASSEMBLY_ID));
        }

        /// <summary>
        /// A line becomes Complete when this call's quantity uses up its remainder and Processing
        /// otherwise. With 100 assembled and 40 already put away, processQty 60 gives Complete and
        /// 50 gives Processing. A null ASSEMBLY_QTY makes the comparison false, which gives
        /// Processing.
        /// </summary>
        private void UpdateDetailStatus(assembly_detail detail, decimal processQty)
        {
            detail.PT_STATUS_SC = (detail.ASSEMBLY_QTY -
                                   _existPutawayDetails.Where(n =>
                                           n.ASSEMBLY_ID == detail.ASSEMBLY_ID && n.LINE_ID == detail.LINE_ID)
                                       .Sum(n => n.PUTAWAY_QTY))
                                   == processQty
                ? PutawayStatus.Complete.ToString()
                : PutawayStatus.Processing.ToString();
        }

        /// <summary>
        /// Spreads the requested PUTAWAY_QTY over the lines greedily in list order and stores each
        /// line's share in _processData. For example, a request of 70 over lines with remainders 50
        /// and 40 gives 50, then 20.
        /// </summary>
        private void BuildPorcessDetails()
        {
            _processData = new Dictionary<assembly_detail, decimal>();
            decimal remain = 0; //明细未组装数量
            var remainingProcessQty = _putawayDto.PUTAWAY_QTY; //剩余待数

            foreach (var assemblyDetail in _assemblyDetails)
            {
                // Remainder is assembled quantity minus earlier putaway for the line; a null
                // result becomes 0 and the line is skipped.
                remain = (assemblyDetail.ASSEMBLY_QTY -
                                    _existPutawayDetails
                                        .Where(n => n.ASSEMBLY_ID == assemblyDetail.ASSEMBLY_ID &&
                                                    n.LINE_ID == assemblyDetail.LINE_ID)
                                        .Sum(p => p.PUTAWAY_QTY)).GetValueOrDefault();
                if (remain == 0) continue;

                // Takes the whole remainder unless the outstanding request is smaller.
                var thisProcessQty = remain >= remainingProcessQty ? (decimal) remainingProcessQty : remain;
                _processData.Add(assemblyDetail, thisProcessQty);

                remainingProcessQty =
                    CommonMethod.GetDecReduce(remainingProcessQty, thisProcessQty);

                // Stops as soon as the request is fully assigned. If the request exceeds all
                // remainders, every line gets its full remainder and the excess stays unassigned.
                if (remainingProcessQty == 0)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Rejects a request larger than the total still open across the selected lines. For
        /// example, lines of 100 and 50 with 80 already put away leave 70, so a request of 80
        /// throws.
        /// </summary>
        private void CheckPutawayQty()
        {
            decimal existPutawayQty = 0;
            _assemblyDetails.ForEach(n =>
            {
                existPutawayQty += _existPutawayDetails.Where(p => p.ASSEMBLY_ID == n.ASSEMBLY_ID && p.LINE_ID == n.LINE_ID).Sum(p => p.PUTAWAY_QTY ?? 0);
            });

            if (_assemblyDetails.Sum(n => n.ASSEMBLY_QTY) - existPutawayQty < _putawayDto.PUTAWAY_QTY)
            {
                throw new BusinessException("上架数量大于可上架数量");
            }
        }
    }
}
