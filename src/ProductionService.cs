/*
 * Confirms production picks for one owner, SKU, location and source LPN against assembly,
 * disassembly and VAS orders. AllPick validates the request and loads the still-open, allocated
 * pick details of each order type. It rejects a quantity larger than their combined allocation.
 * The quantity is spent first on details sitting on the scanned LPN (PickByLpn), then any
 * remainder through PickByAllocateQty, and each order served is passed to its own service's
 * ConfirmPick. The two helpers share the remaining quantity through a ref parameter, so their call
 * order decides which orders are served first.
 */
using Autofac;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using SCM.Contract.Configration.IService;
using SCM.Contract.WebWork.IService;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Service.Document;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.RoleManage.DTO;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO.Enum.Common;

namespace SCM.WMS7.Service
{
    public partial class ProductionService : BaseService
    {
        /// <summary>
        /// Work context that every dependency below is resolved from; it is also handed to
        /// CommonMethod for model filling and the warehouse lookup.
        /// </summary>
        private Quantum.Framework.IWmsWorkContext _unity;
        /// <summary>
        /// Its DataContext.Database is where AllPick opens its transaction.
        /// </summary>
        private UnitOfWork<Model.Models.scmwmsContext> _unitofWork;
        /// <summary>
        /// Used for the three pick-detail queries and the LPN existence check.
        /// </summary>
        private CrudRepositoryBase _repo;
        /// <summary>
        /// Warehouse model read once through CommonMethod.GetWh when the service is built.
        /// </summary>
        private WHConfigQueryDTO _whModel;
        //servie
        private AssemblyService _assemblyService = null;
        /// <summary>
        /// The order services that receive one ConfirmPick call per order served, each for its own
        /// order type.
        /// </summary>
        private DisassemblyService _disassemblyService = null;
        private VasOrderService _vasOrderService = null;

        /// <summary>
        /// Re-read from the session on every access rather than cached on the service.
        /// </summary>
        public DTO_LOGIN_USER_INFO LoginUser => UserSession.UserContext.GetLoginUser();

        /// <summary>
        /// Fills the model first through CommonMethod with this service's work context, then
        /// through the base class, both acting on the same object.
        /// </summary>
        public void AutoFillModelData<T>(T oraModel)
        {
            WMS7.Service.Common.CommonMethod.AutoFillModelData(oraModel, _unity);
            base.AutoFillModelData((object)oraModel);
        }

        /// <summary>
        /// _unity must be assigned before InitUnity runs, because InitUnity resolves every field
        /// from it.
        /// </summary>
        public ProductionService(Quantum.Framework.IWmsWorkContext unity)
        {
            _unity = unity;
            InitUnity();
        }

        /// <summary>
        /// 初始化Unity的各种属性: every dependency comes from the same work context.
        /// </summary>
        private void InitUnity()
        {
            _unitofWork = _unity.Resolve<UnitOfWork<Model.Models.scmwmsContext>>();
            _repo = _unity.Resolve<CrudRepositoryBase>();
            // Evaluated only here, so _whModel reflects the context as it was at construction.
            _whModel = WMS7.Service.Common.CommonMethod.GetWh(_unity);
            _assemblyService = _unity.Resolve<AssemblyService>();
            _disassemblyService = _unity.Resolve<DisassemblyService>();
            _vasOrderService = _unity.Resolve<VasOrderService>();
        }

        /// <summary>
        /// 人工解析条码  一次拣多笔订单
        /// </summary>
        /// <param name="pickDto"></param>
        /// <returns></returns>
        public WebApiResult AllPick(ProductionPickDTO pickDto)
        {
            // Validation and the LPN check run before the try block, so their BusinessException
            // reaches the caller as an exception rather than as an "N" result.
            CheckAllPickParam(pickDto);
            // CheckAllPickParam already requires LPN_ID, so this always performs the database
            // lookup.
            CheckLpn(pickDto.LPN_ID);
            // The requested quantity is kept locally; for example PICKED_QTY 15 gives tempPickQty
            // 15, which the helpers then consume.
            decimal tempPickQty = pickDto.PICKED_QTY.GetValueOrDefault();
            // The DTO is reused as the filter model for GetSqlWhereByModel and as the mapping
            // source for every ConfirmPick DTO, so its quantity is zeroed here.
            pickDto.PICKED_QTY = 0;

            var pickLpnId = pickDto.LPN_ID;
            // The LPN is kept in pickLpnId and cleared on the DTO; the LPN split is done in memory
            // below and each confirm DTO gets the LPN set back explicitly.
            pickDto.LPN_ID = null;
            //执行的工单
            var assemblyStatus = new List<int>(){
                AssemblyOrderStatus.New,
                AssemblyOrderStatus.PartAllocated,
                AssemblyOrderStatus.Allocated,
                AssemblyOrderStatus.PartPicked,
                AssemblyOrderStatus.PartAssemlby,
                AssemblyOrderStatus.PartPutaway,
            };
            // Converted to strings because ASSEMBLY_STATUS is matched against this list as text.
            var assemblySearchStatus = assemblyStatus.Select(s => s.ToString()).ToList();

            var assemblySearchParameters = new SearchParameters();
            // Restricts the query to distinct order IDs from ORDER_DATAS whose ORDER_TYPE is
            // "ASSEMBLY"; with no such entries the In list is empty.
            assemblySearchParameters.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem("ASSEMBLY_ID",
                Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.In, pickDto.ORDER_DATAS.Where(w => w.ORDER_TYPE == ("ASSEMBLY")).Select(s => s.PRODUCTION_ID).Distinct().ToList()));
            // Adds further conditions derived from pickDto to the same parameters, after the
            // order-ID condition.
            WMS7.Service.Common.CommonMethod.GetSqlWhereByModel<ProductionPickDTO, assembly_pick_detail>(assemblySearchParameters, pickDto, "", false, true, false, true, null, false);
            // ALLOCATED_QTY > 0 drops details with nothing left to pick; AsNoTracking makes the
            // list a snapshot that is not updated as picks are confirmed later.
            var execAssemblyPickDetails = _repo.GetQueryableByQuery<assembly_pick_detail>(q => q.ALLOCATED_QTY > 0 && assemblySearchStatus.Contains(q.ASSEMBLY_STATUS), false)
                .Where(assemblySearchParameters.QueryModel, "")
                .AsNoTracking()
                .ToList();
            // Subset on the scanned LPN used by PickByLpn; the full list, which still contains
            // these rows, goes to PickByAllocateQty.
            var execAssemblyPickByLpnDetails = execAssemblyPickDetails.Where(w => w.LPN_ID == pickLpnId).ToList();

            var disassemblyStatus = new List<int>(){
                DisassemblyOrderStatus.New,
                DisassemblyOrderStatus.PartAllocated,
                DisassemblyOrderStatus.Allocated,
                DisassemblyOrderStatus.PartPicked,
                DisassemblyOrderStatus.PartDisassemlby,
                DisassemblyOrderStatus.PartPutaway,
            };
            // Same text conversion as for assembly, matched against DISASSEMBLY_STATUS.
            var disassemblySearchStatus = disassemblyStatus.Select(s => s.ToString()).ToList();
            var disassemblySearchParameters = new SearchParameters();
            // Order IDs from ORDER_DATAS with ORDER_TYPE "DISASSEMBLY", deduplicated.
            disassemblySearchParameters.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem("DISASSEMBLY_ID",
                Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.In, pickDto.ORDER_DATAS.Where(w => w.ORDER_TYPE == ("DISASSEMBLY")).Select(s => s.PRODUCTION_ID).Distinct().ToList()));
            WMS7.Service.Common.CommonMethod.GetSqlWhereByModel<ProductionPickDTO, assembly_pick_detail>(disassemblySearchParameters, pickDto, "", false, true, false, true, null, false);
            var execDisassemblyPickDetails = _repo.GetQueryableByQuery<disassembly_pick_detail>(q => q.ALLOCATED_QTY > 0 && disassemblySearchStatus.Contains(q.DISASSEMBLY_STATUS), false)
                .Where(disassemblySearchParameters.QueryModel, "")
                .AsNoTracking()
                .ToList();
            // Disassembly details on the scanned LPN, served before any other disassembly detail.
            var execDisassemblyPickByLpnDetails = execDisassemblyPickDetails.Where(w => w.LPN_ID == pickLpnId).ToList();
            //执行的工单
            var vasStatus = new List<int>()
                    {
                        VasStatus.New,
                        VasStatus.PartAllocated,
                        VasStatus.Allocated,
                        VasStatus.PartPicked,
                        VasStatus.PartVas,
                        VasStatus.PartPutaway,
                    };
            //执行的任务
            var vasSearchParameters = new SearchParameters();
            // Order IDs from ORDER_DATAS with ORDER_TYPE "VAS", deduplicated.
            vasSearchParameters.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem("VAS_ORDER_ID",
                Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.In, pickDto.ORDER_DATAS.Where(w => w.ORDER_TYPE == ("VAS")).Select(s => s.PRODUCTION_ID).Distinct().ToList()));
            WMS7.Service.Common.CommonMethod.GetSqlWhereByModel<ProductionPickDTO, vas_pick_detail>(vasSearchParameters, pickDto, "", false, true, false, true, null, false);

            // Unlike the other two, VAS_STATUS_SC is compared against the integer status list
            // directly.
            var execVasPickDetails = _repo.GetQueryableByQuery<vas_pick_detail>(q => q.ALLOCATED_QTY > 0 && vasStatus.Contains(q.VAS_STATUS_SC), false)
                .Where(vasSearchParameters.QueryModel, "")
                .AsNoTracking()
                .ToList();
            // VAS details on the scanned LPN, the last group PickByLpn draws from.
            var execVasPickByLpnDetails = execVasPickDetails.Where(w => w.LPN_ID == pickLpnId).ToList();

            // Opened only after all reads, so the transaction covers the capacity check and the
            // confirm calls.
            var tran = _unitofWork.DataContext.Database.BeginTransaction();
            try
            {
                // Combined allocation across all three types; for example 6 + 4 + 0 = 10, so a
                // request of 12 throws here, is caught below and returns "N" after rollback.
                var execSumAssemblyPickQty = execAssemblyPickDetails.Sum(s => s.ALLOCATED_QTY) + execDisassemblyPickDetails.Sum(s => s.ALLOCATED_QTY) + execVasPickDetails.Sum(s => s.ALLOCATED_QTY);
                if (tempPickQty > execSumAssemblyPickQty)
                {
                    throw new BusinessException("拣货数量大于可拣货数量");
                }

                // Details on the scanned LPN are served first; tempPickQty comes back holding
                // whatever this step did not use.
                PickByLpn(pickDto, pickLpnId, execAssemblyPickByLpnDetails, execDisassemblyPickByLpnDetails, execVasPickByLpnDetails,
                       ref tempPickQty);

                // Only the remainder left by PickByLpn is spread here; when it is 0, every branch
                // in that method is skipped by its pickQty > 0 guard.
                PickByAllocateQty(pickDto, pickLpnId, execAssemblyPickDetails, execDisassemblyPickDetails, execVasPickDetails,
                   ref tempPickQty);
                
                // Committed only when both helpers finish without throwing; any exception from a
                // ConfirmPick call goes to the catch block.
                tran.Commit();
                return new WebApiResult()
                {
                    EXEC_RESULT = "Y",
                    ERROR_MSG = "拣货成功"
                };
            }
            catch (Exception ex)
            {
                // A rollback failure is only logged at debug level, and the result still reports
                // the original exception's message.
                try
                {
                    tran.Rollback();
                }
                catch (Exception rollbackEx)
                {
                    LogEx.LogDebug(rollbackEx.Message);
                }
                return new WebApiResult()
                {
                    EXEC_RESULT = "N",
                    ERROR_MSG = $"生产拣货失败,失败信息:{ex.Message}"
                };
            }
            finally
            {
                // Runs on both the success and failure paths after the result has been built.
                tran.Dispose();
            }
        }

        /// <summary>
        /// Serves, in type order assembly, disassembly, VAS, the orders whose allocated details lie
        /// on the scanned LPN. Each order gets the smaller of its allocated total and the quantity
        /// still remaining. It returns as soon as the remaining quantity reaches 0, leaving later
        /// orders and types untouched.
        /// </summary>
        private void PickByLpn(
            ProductionPickDTO pickDto,
            string pickLpnId,
            List<assembly_pick_detail> execAssemblyPickByLpnDetails,
            List<disassembly_pick_detail> execDisassemblyPickByLpnDetails,
            List<vas_pick_detail> execVasPickByLpnDetails,
            ref decimal pickQty)
        {
            if (pickQty > 0 && execAssemblyPickByLpnDetails.Any())
            {
                // GroupBy keeps the order in which each order ID first appears in the list, so
                // that is the order orders are served in.
                foreach (var order in execAssemblyPickByLpnDetails.GroupBy(g => g.ASSEMBLY_ID))
                {
                    var orderPickQty = order.Sum(s => s.ALLOCATED_QTY);
                    // Whole order: if 7 remain and the order's details total 5, all 5 are
                    // confirmed and pickQty is recomputed with GetDecReduce from the two values.
                    if (pickQty >= orderPickQty)
                    {
                        pickQty = WMS7.Service.Common.CommonMethod.GetDecReduce(pickQty, orderPickQty);
                    }
                    else
                    {
                        // Partial order: if 3 remain and the order totals 5, only 3 are confirmed
                        // and nothing is left for later orders.
                        orderPickQty = pickQty;
                        pickQty = 0; ;
                    }

                    // A fresh DTO is mapped from pickDto for each order, so shared fields come
                    // from the request while quantity, order ID and LPN are overwritten just
                    // below.
                    var assemblyPickDto = WmsAutoMapper.Mapper.Map<ProductionPickDTO, AssemblyPickDetailEditDTO>(pickDto);
                    assemblyPickDto.PICKED_QTY = orderPickQty;
                    assemblyPickDto.ASSEMBLY_ID = order.Key;
                    assemblyPickDto.LPN_ID = pickLpnId;
                    this._assemblyService.ConfirmPick(assemblyPickDto);
                    // Returning here skips the rest of this type and both later types.
                    if (pickQty == 0)
                    {
                        return;
                    }
                }
            }

            // Reached only if assembly orders did not use up the quantity; same whole-or-partial
            // rule per disassembly order.
            if (pickQty > 0 && execDisassemblyPickByLpnDetails.Any())
            {
                foreach (var order in execDisassemblyPickByLpnDetails.GroupBy(g => g.DISASSEMBLY_ID))
                {
                    var orderPickQty = order.Sum(s => s.ALLOCATED_QTY);
                    if (pickQty >= orderPickQty)
                    {
                        pickQty = WMS7.Service.Common.CommonMethod.GetDecReduce(pickQty, orderPickQty);
                    }
                    else
                    {
                        orderPickQty = pickQty;
                        pickQty = 0; ;
                    }

                    // Mapped to the disassembly edit DTO; the variable name carries over from the
                    // assembly block.
                    var assemblyPickDto = WmsAutoMapper.Mapper.Map<ProductionPickDTO, DisassemblyPickDetailEditDTO>(pickDto);
                    assemblyPickDto.PICKED_QTY = orderPickQty;
                    assemblyPickDto.DISASSEMBLY_ID = order.Key;
                    assemblyPickDto.LPN_ID = pickLpnId;
                    this._disassemblyService.ConfirmPick(assemblyPickDto);
                    if (pickQty == 0)
                    {
                        return;
                    }
                }
            }

            // Last type served; anything still left after VAS returns to AllPick in pickQty.
            if (pickQty > 0 && execVasPickByLpnDetails.Any())
            {
                foreach (var order in execVasPickByLpnDetails.GroupBy(g => g.VAS_ORDER_ID))
                {
                    var orderPickQty = order.Sum(s => s.ALLOCATED_QTY);
                    if (pickQty >= orderPickQty)
                    {
                        pickQty = WMS7.Service.Common.CommonMethod.GetDecReduce(pickQty, orderPickQty);
                    }
                    else
                    {
                        orderPickQty = pickQty;
                        pickQty = 0; ;
                    }

                    var assemblyPickDto = WmsAutoMapper.Mapper.Map<ProductionPickDTO, VasPickDetailEditDTO>(pickDto);
                    assemblyPickDto.PICKED_QTY = orderPickQty;
                    assemblyPickDto.VAS_ORDER_ID = order.Key;
                    assemblyPickDto.LPN_ID = pickLpnId;
                    this._vasOrderService.ConfirmPick(assemblyPickDto);
                    if (pickQty == 0)
                    {
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Serves the quantity left after PickByLpn from all open details regardless of LPN, using
        /// the scanned LPN on every confirm. If some single detail's allocation equals the
        /// remaining quantity exactly, only that detail's order type is served. Otherwise the types
        /// are served from smallest total allocation to largest.
        /// </summary>
        private void PickByAllocateQty(
            ProductionPickDTO pickDto,
            string pickLpnId,
            List<assembly_pick_detail> execAssemblyPickDetails,
            List<disassembly_pick_detail> execDisassemblyPickDetails,
            List<vas_pick_detail> execVasPickDetails,
            ref decimal pickQty)
        {
            // One entry per order type, holding its total allocation and the allocation of each
            // detail, used only to choose which type is served first.
            List<ProductionPick> pickGroups = new List<ProductionPick>();

            pickGroups.Add(new ProductionPick()
            {
                type = typeof(assembly_pick_detail),
                pickQty = execAssemblyPickDetails.Sum(s => s.ALLOCATED_QTY).GetValueOrDefault(),
                pickQtys = execAssemblyPickDetails.Select(s => s.ALLOCATED_QTY.GetValueOrDefault()).ToList()
            });

            pickGroups.Add(new ProductionPick()
            {
                type = typeof(disassembly_pick_detail),
                pickQty = execDisassemblyPickDetails.Sum(s => s.ALLOCATED_QTY).GetValueOrDefault(),
                pickQtys = execDisassemblyPickDetails.Select(s => s.ALLOCATED_QTY.GetValueOrDefault()).ToList()
            });

            pickGroups.Add(new ProductionPick()
            {
                type = typeof(vas_pick_detail),
                pickQty = execVasPickDetails.Sum(s => s.ALLOCATED_QTY).GetValueOrDefault(),
                pickQtys = execVasPickDetails.Select(s => s.ALLOCATED_QTY.GetValueOrDefault()).ToList()
            });

            var tempGroups = pickGroups;
            var tempOrderPickQty = pickQty;
            // Exact-match test; for example with 10 remaining, assembly details [4, 6] and
            // disassembly details [10], only disassembly matches.
            if (tempGroups.Any(a => a.pickQtys.Contains(tempOrderPickQty)))
            {
                // First takes list order, so when several types hold a matching detail assembly
                // wins over disassembly and disassembly over VAS.
                ProductionPick pick = tempGroups.First(w => w.pickQtys.Contains(tempOrderPickQty));
                // The match chooses only the type; within it, orders are still served in grouping
                // order, not starting from the matching detail.
                if (pick.type == typeof(assembly_pick_detail))
                {
                    if (pickQty > 0 && execAssemblyPickDetails.Any())
                    {
                        // Same whole-or-partial rule per order as in PickByLpn, over every
                        // assembly detail.
                        foreach (var order in execAssemblyPickDetails.GroupBy(g => g.ASSEMBLY_ID))
                        {
                            var orderPickQty = order.Sum(s => s.ALLOCATED_QTY);
                            if (pickQty >= orderPickQty)
                            {
                                pickQty = WMS7.Service.Common.CommonMethod.GetDecReduce(pickQty, orderPickQty);
                            }
                            else
                            {
                                orderPickQty = pickQty;
                                pickQty = 0; ;
                            }

                            var assemblyPickDto = WmsAutoMapper.Mapper.Map<ProductionPickDTO, AssemblyPickDetailEditDTO>(pickDto);
                            assemblyPickDto.PICKED_QTY = orderPickQty;
                            assemblyPickDto.ASSEMBLY_ID = order.Key;
                            assemblyPickDto.LPN_ID = pickLpnId;
                            this._assemblyService.ConfirmPick(assemblyPickDto);
                            if (pickQty == 0)
                            {
                                return;
                            }
                        }
                    }
                }
                else if (pick.type == typeof(disassembly_pick_detail))
                {
                    if (pickQty > 0 && execDisassemblyPickDetails.Any())
                    {
                        // Same per-order rule over every disassembly detail.
                        foreach (var order in execDisassemblyPickDetails.GroupBy(g => g.DISASSEMBLY_ID))
                        {
                            var orderPickQty = order.Sum(s => s.ALLOCATED_QTY);
                            if (pickQty >= orderPickQty)
                            {
                                pickQty = WMS7.Service.Common.CommonMethod.GetDecReduce(pickQty, orderPickQty);
                            }
                            else
                            {
                                orderPickQty = pickQty;
                                pickQty = 0; ;
                            }

                            var assemblyPickDto = WmsAutoMapper.Mapper.Map<ProductionPickDTO, DisassemblyPickDetailEditDTO>(pickDto);
                            assemblyPickDto.PICKED_QTY = orderPickQty;
                            assemblyPickDto.DISASSEMBLY_ID = order.Key;
                            assemblyPickDto.LPN_ID = pickLpnId;
                            this._disassemblyService.ConfirmPick(assemblyPickDto);
                            if (pickQty == 0)
                            {
                                return;
                            }
                        }
                    }
                }
                else if (pick.type == typeof(vas_pick_detail))
                {
                    if (pickQty > 0 && execVasPickDetails.Any())
                    {
                        // Same per-order rule over every VAS detail.
                        foreach (var order in execVasPickDetails.GroupBy(g => g.VAS_ORDER_ID))
                        {
                            var orderPickQty = order.Sum(s => s.ALLOCATED_QTY);
                            if (pickQty >= orderPickQty)
                            {
                                pickQty = WMS7.Service.Common.CommonMethod.GetDecReduce(pickQty, orderPickQty);
                            }
                            else
                            {
                                orderPickQty = pickQty;
                                pickQty = 0; ;
                            }

                            var assemblyPickDto = WmsAutoMapper.Mapper.Map<ProductionPickDTO, VasPickDetailEditDTO>(pickDto);
                            assemblyPickDto.PICKED_QTY = orderPickQty;
                            assemblyPickDto.VAS_ORDER_ID = order.Key;
                            assemblyPickDto.LPN_ID = pickLpnId;
                            this._vasOrderService.ConfirmPick(assemblyPickDto);
                            if (pickQty == 0)
                            {
                                return;
                            }
                        }
                    }
                }

                // After an exact-match type is served the method ends, so any quantity left is not
                // carried to the other two types.
                return;
            }

            // OrderBy is stable, so equal totals keep the order assembly, disassembly, VAS. For
            // example totals assembly 12, disassembly 5, VAS 0 give VAS, disassembly, assembly.
            var orderList = pickGroups.OrderBy(o => o.pickQty).ToList();
            foreach (var pick in orderList)
            {
                // With 7 remaining in that example, VAS has no details, disassembly is confirmed
                // in full at 5, and the first assembly order gets what is then left.
                if (pick.type == typeof(assembly_pick_detail))
                {
                    if (pickQty > 0 && execAssemblyPickDetails.Any())
                    {
                        foreach (var order in execAssemblyPickDetails.GroupBy(g => g.ASSEMBLY_ID))
                        {
                            var orderPickQty = order.Sum(s => s.ALLOCATED_QTY);
                            if (pickQty >= orderPickQty)
                            {
                                pickQty = WMS7.Service.Common.CommonMethod.GetDecReduce(pickQty, orderPickQty);
                            }
                            else
                            {
                                orderPickQty = pickQty;
                                pickQty = 0; ;
                            }

                            var assemblyPickDto = WmsAutoMapper.Mapper.Map<ProductionPickDTO, AssemblyPickDetailEditDTO>(pickDto);
                            assemblyPickDto.PICKED_QTY = orderPickQty;
                            assemblyPickDto.ASSEMBLY_ID = order.Key;
                            assemblyPickDto.LPN_ID = pickLpnId;
                            this._assemblyService.ConfirmPick(assemblyPickDto);
                            if (pickQty == 0)
                            {
                                // break only leaves this type's order loop; the check after the
                                // type chain ends the method.
                                break;
                            }
                        }
                    }
                }
                else if (pick.type == typeof(disassembly_pick_detail))
                {
                    if (pickQty > 0 && execDisassemblyPickDetails.Any())
                    {
                        foreach (var order in execDisassemblyPickDetails.GroupBy(g => g.DISASSEMBLY_ID))
                        {
                            var orderPickQty = order.Sum(s => s.ALLOCATED_QTY);
                            if (pickQty >= orderPickQty)
                            {
                                pickQty = WMS7.Service.Common.CommonMethod.GetDecReduce(pickQty, orderPickQty);
                            }
                            else
                            {
                                orderPickQty = pickQty;
                                pickQty = 0; ;
                            }

                            var assemblyPickDto = WmsAutoMapper.Mapper.Map<ProductionPickDTO, DisassemblyPickDetailEditDTO>(pickDto);
                            assemblyPickDto.PICKED_QTY = orderPickQty;
                            assemblyPickDto.DISASSEMBLY_ID = order.Key;
                            assemblyPickDto.LPN_ID = pickLpnId;
                            this._disassemblyService.ConfirmPick(assemblyPickDto);
                            if (pickQty == 0)
                            {
                                // Leaves the disassembly order loop; the pickQty check below
                                // returns.
                                break;
                            }
                        }
                    }
                }
                else if (pick.type == typeof(vas_pick_detail))
                {
                    if (pickQty > 0 && execVasPickDetails.Any())
                    {
                        foreach (var order in execVasPickDetails.GroupBy(g => g.VAS_ORDER_ID))
                        {
                            var orderPickQty = order.Sum(s => s.ALLOCATED_QTY);
                            if (pickQty >= orderPickQty)
                            {
                                pickQty = WMS7.Service.Common.CommonMethod.GetDecReduce(pickQty, orderPickQty);
                            }
                            else
                            {
                                orderPickQty = pickQty;
                                pickQty = 0; ;
                            }

                            var assemblyPickDto = WmsAutoMapper.Mapper.Map<ProductionPickDTO, VasPickDetailEditDTO>(pickDto);
                            assemblyPickDto.PICKED_QTY = orderPickQty;
                            assemblyPickDto.VAS_ORDER_ID = order.Key;
                            assemblyPickDto.LPN_ID = pickLpnId;
                            this._vasOrderService.ConfirmPick(assemblyPickDto);
                            if (pickQty == 0)
                            {
                                // Leaves the VAS order loop; the pickQty check below returns.
                                break;
                            }
                        }
                    }
                }

                // Stops before later types once the quantity is used up; if all types are
                // exhausted first, the loop simply ends.
                if (pickQty == 0)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Checks run in this order and the first failure throws, so only one message is reported
        /// per call.
        /// </summary>
        private void CheckAllPickParam(ProductionPickDTO pickDto)
        {
            if (pickDto == null)
            {
                throw new BusinessException("拣货条件信息不能为空");
            }

            if (string.IsNullOrEmpty(pickDto.OWNER_ID))
            {
                throw new BusinessException("拣货货主不能为空");
            }

            if (string.IsNullOrEmpty(pickDto.SKU_ID))
            {
                throw new BusinessException("拣货货品不能为空");
            }

            if (string.IsNullOrEmpty(pickDto.LOC))
            {
                throw new BusinessException("拣货货位不能为空");
            }

            if (string.IsNullOrEmpty(pickDto.LPN_ID))
            {
                throw new BusinessException("来源托盘不能为空");
            }

            if (string.IsNullOrEmpty(pickDto.TO_LPN_ID))
            {
                throw new BusinessException("目标托盘不能为空");
            }

            // A null PICKED_QTY counts as 0 and is rejected the same way as zero or negative
            // values.
            if (pickDto.PICKED_QTY.GetValueOrDefault() <= 0)
            {
                throw new BusinessException("拣货数量必须大于0");
            }

            // Both a null list and an empty list are rejected, so every query in AllPick has at
            // least one order entry to draw on.
            if (pickDto.ORDER_DATAS == null || (pickDto.ORDER_DATAS.Any() == false))
            {
                throw new BusinessException("拣货订单信息不能为空");
            }
        }

        /// <summary>
        /// An empty or null LPN is skipped here without error; AllPick never reaches that case
        /// because CheckAllPickParam runs first.
        /// </summary>
        private void CheckLpn(string fromLpnId)
        {
            if (!string.IsNullOrEmpty(fromLpnId))
            {
                // Looked up by primary key; only existence is checked, not owner, SKU or location.
                var lpnModel = _repo.GetByID<Model.Models.lpn>(new object[] { fromLpnId });
                if (lpnModel == null)
                {
                    throw new BusinessException("扫描来源托盘在系统中不存在");
                }
            }
        }
    }

}
