/*
 * Moves stock-up detail lines for a wave or a shipping order to a target location and cancels
 * their remaining stock-up quantity. GetStockupDetails selects the lines. MoveToLocation locks the
 * affected order lines and opens a ReadCommitted transaction. Within it, for each owner group,
 * every line first gets a move detail through CreateInvMoveDetail and is then cancelled through
 * CancelStockupDetail, and the group's moves are created and confirmed together. All of this runs
 * through the enclosing ShippingPickService held in buqn, using its repository, unit of work and
 * resolver.
 */
using Autofac;
using NetCore.Utility;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using Quantum.Framework.Extensions;
using Quantum.FuncHelper;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Common.Enums;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Search;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.TaskData;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Http;
using SCM.WMS7.Service.Common.Json;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Extend;
using System.Threading;

#nullable enable
namespace SCM.WMS7.Service.Outbound
{
    public partial class ShippingPickService : IService.IShippingPickService, IHasRelatedData, Common.DataStroage.IHasOwnerData
    {
        private sealed partial class jxt
        {
            internal ShippingPickService buqn;
            internal string waveId;
            internal string shipOrderId;

            internal List<shipping_stockup_detail> GetStockupDetails()
            {
                // Only stock-up details whose STOCKUP_STATUS_SC is 10 or 20 are selected.
                DefaultLambdaExpression<shipping_stockup_detail> arg = new DefaultLambdaExpression<shipping_stockup_detail>((shipping_stockup_detail x) => new List<int>
                {
                    10,
                    20
                }.Contains(x.STOCKUP_STATUS_SC));
                // An empty waveId or shipOrderId adds no condition, so with both empty every
                // detail in status 10 or 20 is returned.
                if (!StringHelper.IsEmpty(this.waveId))
                {
                    arg.Append("WAVE_ID", this.waveId);
                }
                if (!StringHelper.IsEmpty(this.shipOrderId))
                {
                    arg.Append("SHIPPING_ORDER_ID", this.shipOrderId);
                }
                // Blocks on the asynchronous query through Result.
                return this.buqn._repo.GetByQueryAsync<shipping_stockup_detail>(arg.GetExpression(), true, false, default(CancellationToken)).Result;
            }

            internal InvMoveDetailEditDTO CreateInvMoveDetail(shipping_stockup_detail stockupDetail, string toloc)
            {
                InvMoveDetailEditDTO invMoveDetailEditDTO = new InvMoveDetailEditDTO();
                // The move detail is filled from the stock-up detail's matching properties.
                invMoveDetailEditDTO.Extend(stockupDetail, string.Empty, false, null, Array.Empty<string>());
                vinventory source = WmsAutoMapper.Mapper.Map<InvMoveDetailEditDTO, vinventory>(invMoveDetailEditDTO);
                // SKU_NAME is cleared on the mapped inventory model before it is turned into
                // search parameters.
                source.SKU_NAME = null;
                SearchParameters searchParams = this.buqn._unity.Resolve<InvCommonMethod>().GetSearchParaByModel(source);
                searchParams.QueryModel.Items.Add(new ConditionItem
                {
                    Field = "AVAILABLE_QTY",
                    Method = QueryMethod.GreaterThan,
                    Value = 0
                });
                // Sums AVAILABLE_QTY over the matching inventory rows that have positive available
                // quantity. If no row matches, the sum is 0.
                decimal? sku_qty = this.buqn._repo.GetByPageAsync<vinventory>(searchParams, "", false, default(CancellationToken)).Result.Sum((vinventory x) => x.AVAILABLE_QTY);
                // num is the quantity to move, derived by GetDecReduce from the detail's
                // STOCKUP_QTY and PICKED_QTY.
                decimal num = CommonMethod.GetDecReduce(new decimal?[]
                {
                    stockupDetail.STOCKUP_QTY,
                    stockupDetail.PICKED_QTY
                });
                // The move is refused when available stock cannot cover it. For example, num 5
                // against a summed availability of 3 throws, naming the order and line.
                if (num > sku_qty)
                {
                    throw new BusinessException(string.Format(C.R("Outbound_001111"), stockupDetail.SHIPPING_ORDER_ID, stockupDetail.LINE_ID));
                }
                invMoveDetailEditDTO.MOVE_QTY = new decimal?(num);
                // The target LPN and case stay the same as the source, so only the location
                // changes.
                invMoveDetailEditDTO.TO_LPN_ID = invMoveDetailEditDTO.LPN_ID;
                invMoveDetailEditDTO.TO_CASE_ID = invMoveDetailEditDTO.CASE_ID;
                invMoveDetailEditDTO.TO_LOC = toloc;
                return invMoveDetailEditDTO;
            }

            internal void CancelStockupDetail(shipping_stockup_detail stockDetail)
            {
                shipping_order_detail shipping_order_detail = this.buqn._repo.GetByID<shipping_order_detail>(new object[]
                {
                    stockDetail.SHIPPING_ORDER_ID,
                    stockDetail.ORDER_LINE_ID
                });
                TaskControlService taskControlService = this.buqn._unity.Resolve<TaskControlService>();
                // decReduce is derived from the same two quantities that CreateInvMoveDetail uses
                // for MOVE_QTY.
                decimal decReduce = CommonMethod.GetDecReduce(new decimal?[]
                {
                    stockDetail.STOCKUP_QTY,
                    stockDetail.PICKED_QTY
                });
                // The order line's STOCKUP_QTY is reduced by decReduce through GetDecReduce.
                shipping_order_detail.STOCKUP_QTY = new decimal?(CommonMethod.GetDecReduce(new decimal?[]
                {
                    shipping_order_detail.STOCKUP_QTY,
                    new decimal?(decReduce)
                }));
                // After this line the stock-up detail keeps only its picked quantity.
                stockDetail.STOCKUP_QTY = stockDetail.PICKED_QTY;
                // A resulting order-line quantity of exactly 0 gives status New, and any other
                // value gives PartStockup. A negative result still gets PartStockup, although the
                // check below clears the manual flag.
                shipping_order_detail.STOCKUP_STATUS_SC = new int?((shipping_order_detail.STOCKUP_QTY == 0m) ? OrderStockupStatus.New : OrderStockupStatus.PartStockup);
                if (shipping_order_detail.STOCKUP_QTY <= 0m)
                {
                    shipping_order_detail.IS_MANUAL_STOCKUP = "N";
                }
                // If PICKED_QTY is 0 or less, the detail is deleted and its task data is
                // cancelled. For example, with picked 3 the detail is kept with status 30. A null
                // PICKED_QTY makes this comparison false, so the else branch runs.
                if (stockDetail.STOCKUP_QTY <= 0m)
                {
                    this.buqn._repo.Delete<shipping_stockup_detail>(stockDetail);
                    taskControlService.CancelTaskData(stockDetail);
                }
                else
                {
                    stockDetail.STOCKUP_STATUS_SC = 30;
                    this.buqn._repo.Update<shipping_stockup_detail>(stockDetail);
                }
                this.buqn._repo.Update<shipping_order_detail>(shipping_order_detail);
                // Commits once per cancelled line, inside the transaction opened by
                // MoveToLocation.
                this.buqn._unitofWork.Commit(true);
            }

            internal List<string> MoveToLocation(string toloc, List<shipping_stockup_detail> stockDetails)
            {
                List<string> OrderIds = new List<string>();
                // An empty list returns an empty result without taking the lock or opening a
                // transaction.
                if (stockDetails.Any<shipping_stockup_detail>())
                {
                    // The lock key is built as one entry per shipping order, holding the line IDs
                    // of that order.
                    List<OrderDetailAction> orderDetailActions = (from x in stockDetails
                                                                  group x by x.SHIPPING_ORDER_ID into x
                                                                  select new OrderDetailAction
                                                                  {
                                                                      OrderId = x.Key,
                                                                      LineIds = (from n in x
                                                                                 select n.LINE_ID).ToList<decimal>()
                                                                  }).ToList<OrderDetailAction>();
                    // 加锁
                    using (FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("PickComplete", orderDetailActions))
                    {
                        // 开启事务
                        this.buqn.TranCommit(delegate
                        {
                            InvMoveServiceNew invMoveService = this.buqn._unity.Resolve<InvMoveServiceNew>();
                            foreach (IGrouping<string, shipping_stockup_detail> grouping in from x in stockDetails
                                                                                            group x by x.OWNER_ID)
                            {
                                // Moves are grouped by owner because each move header below
                                // carries one OWNER_ID and SKU_OWNER_ID.
                                List<shipping_stockup_detail> stockDetailChildren = grouping.ToList<shipping_stockup_detail>();
                                List<InvMoveDetailEditDTO> inmoveDetails = new List<InvMoveDetailEditDTO>();
                                stockDetailChildren.ForEach(delegate (shipping_stockup_detail item)
                                {
                                    // The move detail must be created before cancelling.
                                    // CancelStockupDetail overwrites STOCKUP_QTY with PICKED_QTY,
                                    // which would change the quantity read by CreateInvMoveDetail.
                                    inmoveDetails.Add(this.CreateInvMoveDetail(item, toloc));
                                    this.CancelStockupDetail(item);
                                    // Each order ID is recorded only once, however many of its
                                    // lines are moved.
                                    if (!OrderIds.Contains(item.SHIPPING_ORDER_ID))
                                    {
                                        OrderIds.Add(item.SHIPPING_ORDER_ID);
                                    }
                                });
                                // One move per owner is created and confirmed immediately, with
                                // fixed mode, type and reason codes.
                                invMoveService.CreateAndOneClickConfirm(new InvMoveEditDTO
                                {
                                    OWNER_ID = grouping.Key,
                                    SKU_OWNER_ID = grouping.Key,
                                    MOVE_MODE_SC = "RFMove",
                                    MOVE_TYPE_SC = "Normal",
                                    MOVE_REASON_SC = "Optimize"
                                }, inmoveDetails);
                            }
                            // Commits after all owner groups are processed. A BusinessException
                            // from any line is raised before this point.
                            this.buqn._unitofWork.Commit(true);
                        }, IsolationLevel.ReadCommitted);
                    }
                }
                // Returns the distinct order IDs whose lines were moved, in first-seen order.
                return OrderIds;
            }
        }
    }
}
