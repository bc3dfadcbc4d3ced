/*
 * Serves warehouse picking by pallet (LPN) and by wave pick task, returning rows or anonymous
 * objects to the caller. Pallet pick lookup loads the pallet's pick rows, checks that some exist
 * and that the user holds the zone of the latest pick's location, then orders them by shipping
 * order. Task search groups the still-new task detail rows into PickInfo rows, then applies the
 * go/skip setting to choose the current row and gather its lot, inventory, summary and order data.
 * Case scanning checks a scanned case's pallet stock against the current pick row and, when SKU or
 * lot differ, switches the pick row to the pallet's own SKU.
 */
using Autofac;
using Quantum.Framework.Core.Common;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WebUI.Models;
using SCM.Contract.Log;
using SCM.Contract.Log.IService;
using SCM.Contract.WebWork;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Command;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Mobile;
using SCM.WMS7.DTO.Mobile.Ext;
using SCM.WMS7.DTO.Mobile.Ext.Additional;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Extends;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Api.WavePickWorkHelper;
using SCM.WMS7.Service.Extensions;
using SCM.WMS7.Service.Mobile.Api;
using SCM.WMS7.Service.Mobile.Ext;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using SCM.WMS7.Service.CustomsDeclaration.solviria;
using System;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 上海通关货单服务对象
    /// </summary>
    public partial class SolviriaService : AppServiceBase
    {
        /// <summary>
        /// Every query in the shown methods goes through this repository.
        /// </summary>
        CrudRepositoryBase repo;
        NextNumberGenService nextNumberGenService;

        /// <summary>
        /// 检查并得到
        /// </summary>
        public List<ShippingPickDetailQueryDTO> CheckAndGetPickDetailByLpn(string lpnId)
        {
            // Only pick rows in one of these three statuses are returned; rows in any other status
            // are ignored.
            var status = new int[] { OrderStatus.PartPicked, OrderStatus.Picked, OrderStatus.PartShipped };
            // Newest pick first, so First() on the next lines takes the location of the most
            // recent pick; AsNoTracking keeps the read-only rows out of change tracking.
            var shippingPickDetails = repo.GetQueryableByQuery<shipping_pick_detail>(n => n.LPN_ID == lpnId && status.Contains(n.ORDER_STATUS_SC), false).AsNoTracking().OrderByDescending(n => n.PICKED_DATE).ToList();
            // Must run before First() below, which would throw on an empty list.
            CheckHasPick(shippingPickDetails, lpnId);
            CheckHasUserZoneAuth(shippingPickDetails.First().LOC);
            // The picked-date order is replaced here by the order of the rows' shipping orders.
            shippingPickDetails = SortByOrder(shippingPickDetails);
            return AutoMapperTool.Map<List<shipping_pick_detail>, List<ShippingPickDetailQueryDTO>>(shippingPickDetails);
        }

        private List<shipping_pick_detail> SortByOrder(List<shipping_pick_detail> picks)
        {
            // Distinct ids, so each order appears once in the priority map built below.
            var orderIds = picks.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
            if (orderIds.Count > 0)
            {
                // Re-reads the ids ordered by the order's creation date, newest first; an id with
                // no shipping_order row drops out of the map.
                orderIds = repo.GetQueryableByQuery<shipping_order>(n => orderIds.Contains(n.SHIPPING_ORDER_ID), false).OrderByDescending(n => n.CREATED_DATE).Select(n => n.SHIPPING_ORDER_ID).ToList();
                // Ranks start at 1 in that order: if order B was created after order A, B gets 1
                // and A gets 2. The map is then passed to the Sort extension keyed on
                // SHIPPING_ORDER_ID.
                var priorty = 1;
                var priortyDic = new Dictionary<string, int>();
                for (var i = 0; i < orderIds.Count; i++)
                {
                    priortyDic.Add(orderIds[i], priorty++);
                }
                picks = picks.Sort("SHIPPING_ORDER_ID", priortyDic).ToList();
            }

            return picks;
        }

        private void CheckHasUserZoneAuth(string loc)
        {
            // The location's zone must be one of the zones of the areas granted to the user (user_area, area_detail).
            var zoneId = repo.GetByID<location>(loc)?.ZONE_ID;
            // The login user may be null; the message below uses ?. so it can still be built.
            var loginUser = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
            // If the location row is missing, zoneId is null and the check asks whether null is
            // among the granted zones.
            if (!CommonMethod.GetAuthorizationZones(loginUser, Quantum.FrameWorkCore.UserSession.UserContext.GetUserSessionID(), CommonMethod.GetWh(unity), unity: unity).Contains(zoneId))
            {
                throw new BusinessException(C.R($"{C.R("USER_ID")}[{loginUser?.UserID}]没有{C.R("ZONE_ID")}[{zoneId}]的权限"));
            }
        }

        /// <summary>
        /// 检查是否有拣货数据
        /// </summary>
        private void CheckHasPick(List<shipping_pick_detail> picks, string lpnId)
        {
            if (picks.Count == 0)
            {
                // The pallet id is formatted into the text before C.R looks it up, unlike the
                // other messages here, which translate the template first and then fill it.
                throw new BusinessException(string.Format(C.R(string.Format("托盘[{0}]没有拣货数据", lpnId))));
            }
        }



        public object SearchTaskInfos(List<string> taskIds, GoSkipSetting skipSetting, bool isMergeCustomer, LotAttributeEditDTO lot = null)
        {
            var picks = default(List<PickInfo>);
            // Only task lines still in New status are offered for picking.
            var taskDetails = repo.GetQueryableByQuery<wave_pick_task_detail>(n => taskIds.Contains(n.TASK_ID) && n.PICK_STATUS == OrderStatus.New, true);

            // Without merging, each customer gets its own row; with merging, the customer is
            // dropped from the key. For example, task T1, location A, SKU S for customers C1 and
            // C2 gives two rows unmerged but one row, with CUSTOMER_ID unset, when merged.
            if (!isMergeCustomer)
            {
                picks = taskDetails.GroupBy(n => new { n.TASK_ID, n.CUSTOMER_ID, n.PICK_LOC, n.OWNER_ID, n.SKU_ID })
                    .Select(n => new PickInfo
                    {
                        TASK_ID = n.Key.TASK_ID,
                        CUSTOMER_ID = n.Key.CUSTOMER_ID,
                        PICK_LOC = n.Key.PICK_LOC,
                        SKU_ID = n.Key.SKU_ID,
                        OWNER_ID = n.Key.OWNER_ID
                    }).ToList();
            }
            else
            {
                picks = taskDetails.GroupBy(n => new { n.TASK_ID, n.PICK_LOC, n.OWNER_ID, n.SKU_ID })
                    .Select(n => new PickInfo
                    {
                        TASK_ID = n.Key.TASK_ID,
                        PICK_LOC = n.Key.PICK_LOC,
                        SKU_ID = n.Key.SKU_ID,
                        OWNER_ID = n.Key.OWNER_ID
                    }).ToList();
            }
            // Nothing left to pick for these tasks, so the caller receives null.
            if (picks.IsEmpty())
            {
                return null;
            }
            return SearchTaskInfos(taskIds, picks, (GoSkipSetting<string>)skipSetting, lot);
        }



        /// <summary>
        /// The pallet's stock rows with quantity available. The scanned lot does not narrow them: the
        /// caller compares it with the pallet's own lot afterwards.
        /// </summary>
        private List<vinventory> GetLpnInvs(string lpnId, LotAttributeEditDTO lot)
        {
            return repo.GetByQuery<vinventory>(n => n.LPN_ID == lpnId && n.AVAILABLE_QTY > 0, true);
        }

        /// <summary>
        /// 检查是否有库存
        /// </summary>
        private void CheckHasLpnInv(List<vinventory> lpnInvs, string lpnId)
        {
            if (lpnInvs.Count == 0)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]没有库存"), C.R("LPN_ID"), lpnId));
            }
        }

        /// <summary>
        /// 检查库存的货位及货品是否都一样
        /// </summary>
        private void CheckLpnInvLocSkuMatch(List<vinventory> lpnInvs, string lpnId)
        {
            // A single row passes trivially; with more rows each is compared with the first, and a
            // location difference is reported before a SKU difference on the same row.
            if (lpnInvs.Count > 1)
            {
                var topLocInv = lpnInvs.First();
                for (var i = 1; i < lpnInvs.Count; i++)
                {
                    if (topLocInv.LOC != lpnInvs[i].LOC)
                    {
                        throw new BusinessException(string.Format(C.R("{0}[{1}]库存在多个货位"), C.R("LPN_ID"), lpnId));
                    }

                    if (topLocInv.SKU_ID != lpnInvs[i].SKU_ID)
                    {
                        throw new BusinessException(string.Format(C.R("{0}[{1}]库存存在多个货品"), C.R("LPN_ID"), lpnId));
                    }
                }
            }
        }

        /// <summary>
        /// 检查拣货的货位及货品是否和当前库存的货位和货品一致
        /// </summary>
        private void CheckLocMatch(PickInfo pickInfo, vinventory lpnInv)
        {
            // Only the location is compared; the SKU is compared with the pallet's stock in
            // ScanCaseIdForPick.
            if (pickInfo.PICK_LOC != lpnInv.LOC)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]库存的货位[{2}]和当前货位[{3}]不一致"), C.R("LPN_ID"), lpnInv.LPN_ID, lpnInv.LOC, pickInfo.PICK_LOC));
            }
        }

        /// <summary>
        /// 扫描 LPN拣货
        /// </summary>
        /// <param name="taskId"> 任务id</param>
        /// <param name="customerId"> 客户id</param>
        /// <param name="loc"> 货位</param>
        /// <param name="ownerId"> 货主id</param>
        /// <param name="skuId"> 货品id</param>
        /// <param name="lot"> 批次</param>
        /// <param name="caseId"> 箱号</param>
        public dynamic ScanCaseIdForPick(string taskId, string customerId, string loc, string ownerId, string skuId, LotAttributeEditDTO lot, string caseId)
        {
            #region 验证LPN
            // Init resolves the scanned case id and CheckExist validates it; from then on ToLpnId
            // is the pallet whose stock is checked.
            var lpnDetailType = Unity.Resolve<LpnDetailTypeService>();
            lpnDetailType.Init(caseId);
            lpnDetailType.CheckExist();
            // Order matters: stock must exist before the single-location, single-SKU check, and
            // both must pass before First() is used as the pallet's representative row.
            var lpnInvs = GetLpnInvs(lpnDetailType.ToLpnId, lot);
            CheckHasLpnInv(lpnInvs, lpnDetailType.ToLpnId);
            CheckLpnInvLocSkuMatch(lpnInvs, lpnDetailType.ToLpnId);
            #endregion

            #region 验证货位及SKU
            // When no owner is given, the pallet's stock owner fills it in.
            var pickInfo = new PickInfo
            {
                TASK_ID = taskId,
                CUSTOMER_ID = customerId,
                PICK_LOC = loc,
                SKU_ID = skuId,
                OWNER_ID = ownerId ?? lpnInvs.First().OWNER_ID,
            };
            CheckLocMatch(pickInfo, lpnInvs.First());


            #endregion

            #region 验证批次
            // The pallet's own lot attributes, taken from its stock row.
            LotAttributeEditDTO caseLot = AutoMapperTool.Map<vinventory, LotAttributeEditDTO>(lpnInvs.First());
            var pickLotInfo = GetPickLotInfo(pickInfo, caseLot);
            // The pallet's stock wins when either the SKU or the lot key differs: the pick row
            // switches to the pallet's SKU, the lot info is recomputed, and the full pick row and
            // inventory info are returned so the caller can show the changed item.
            if (pickInfo.SKU_ID != lpnInvs.First().SKU_ID || caseLot.GenerateUniqueKey() != lot.GenerateUniqueKey())
            {
                // 以LPN库存的信息为准
                pickInfo.SKU_ID = lpnInvs.First().SKU_ID;
                pickLotInfo = GetPickLotInfo(pickInfo, caseLot);
                // Waiting quantity is the smaller of what is still unpicked and what the pallet
                // holds: unpicked 30 against pallet rows of 20 and 15 (35) gives 30; with no lot
                // info it is 0.
                return new
                {
                    PickInfo = pickInfo,
                    PickLotInfo = pickLotInfo,
                    InvInfo = GetInvInfo(pickInfo),
                    WaitPickQty = Math.Min(pickLotInfo?.UnPickQty ?? 0, lpnInvs.Sum(s => s.AVAILABLE_QTY ?? 0)),
                    ToLpnId = lpnDetailType.ToLpnId,
                };
            }

            // Matching SKU and lot: only the lot info, quantity and pallet are returned, and the
            // caller keeps its current pick row.
            return new
            {
                PickLotInfo = pickLotInfo,
                WaitPickQty = Math.Min(pickLotInfo?.UnPickQty ?? 0, lpnInvs.Sum(s => s.AVAILABLE_QTY ?? 0)),
                ToLpnId = lpnDetailType.ToLpnId,
            };
            #endregion
        }

        /// <summary>
        /// 任务信息和要拣明细的拉取
        /// </summary>
        /// <param name="taskIds"> 任务IDs</param>
        /// <param name="data"> 拣货信息</param>
        /// <param name="skipSetting"> 要拣跳转设置</param>
        /// <param name="lot"> 批次属性</param>
        private dynamic SearchTaskInfos(List<string> taskIds, List<PickInfo> data,
            GoSkipSetting<string> skipSetting, LotAttributeEditDTO lot = null)
        {
            // Guard for an empty pick list; the public overload already returns null in that case.
            if (data.IsEmpty())
            {
                return null;
            }

            // 要拣搜索特殊属性
            var locFilter = skipSetting?.Position?.Items?.FirstOrDefault(t => t.Field == nameof(PickInfo.PICK_LOC))?.Value?.ToString();
            // Reached only when the position items exist, since locFilter was read through them.
            if (!string.IsNullOrWhiteSpace(locFilter))
            {
                // 搜索了货位的情况下，要拣搜索中的货位作为条件就不加入了，否则会一直出现搜索的货位
                skipSetting.Position.Items.RemoveAll(t => t.Field == nameof(PickInfo.PICK_LOC));
            }

            //补全缺失的值
            data.FillCompletedItem(skipSetting,
                            () =>
                            {
                                // The callback builds a PickInfo carrying only the first task id.
                                return new PickInfo
                                {
                                    TASK_ID = taskIds.FirstOrDefault()
                                };
                            });

            //遇到货品品种数为1的任务，算法会计算错误。这部分重新计算，其他任务则按正常算法
            if (skipSetting.Position != null && skipSetting.Field != nameof(PickInfo.TASK_ID))
            {
                // First row matching the current position filter, which marks where the user
                // stands now.
                var positionItem = data.AsQueryable().Where(skipSetting.Position).FirstOrDefault();
                // When stepping by SKU, the candidates shrink to the rows of that task (and of its
                // customer, if set); if none remain, the full list is kept.
                if (positionItem != null && skipSetting.Field == nameof(PickInfo.SKU_ID))
                {
                    var list = data.Where(s => s.TASK_ID == positionItem.TASK_ID);
                    if (!string.IsNullOrEmpty(positionItem.CUSTOMER_ID))
                    {
                        list = list.Where(e => e.CUSTOMER_ID == positionItem.CUSTOMER_ID);
                    }
                    var removedList = list.ToList();
                    if (removedList.Count > 0)
                    {
                        data = removedList;
                    }
                }
            }
            //数据匹配跳转设置的搜索条件定位到当前进度所处的行数
            data = data.OrderBy(e => e.TASK_ID).ThenBy(e => e.CUSTOMER_ID).ThenBy(e => e.OWNER_ID).ToList();
            var newIndex = new GoSkipProcessor<PickInfo>().CalcSkipIndex(data, skipSetting);
            // An index outside the list means no next row, and null is returned below.
            if (newIndex >= 0 && newIndex < data.Count)
            {
                var dr = data[newIndex];
                var taskSummaryInfo = GetTaskSummaryInfo(dr);
                // 箱批次信息
                var caseLotInfo = GetPickLotInfo(dr, lot, skipSetting.Field == nameof(PickInfo.PICK_LOC) ? locFilter : null);
                // 任务完成数量
                var invInfo = GetInvInfo(dr);
                // The chosen row, its lot, inventory and task summary, and its order info built
                // from the summary's order list.
                return new
                {
                    dr,
                    caseLotInfo,
                    invInfo,
                    taskSummaryInfo,
                    taskOrderInfo = GetTaskOrderInfo(dr, taskSummaryInfo.OrderList),
                };
            }

            return null;
        }
    }
}
