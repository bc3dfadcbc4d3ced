/*
 * Builds and removes packing-container detail rows and keeps the linked pick details and process
 * records in step. GenerateContainerDetails turns pick details into container lines, pricing
 * volume and weight from the order line or, failing that, the SKU. DeleteDetails removes chosen
 * lines, then either drops the whole container or lowers its totals. It commits, and then
 * ResetLoadForPickDetails resets or recounts the sowing fields of each affected pick. The methods
 * share _order, the _isCommit switch between direct repository calls and the unit-of-work wrapper,
 * and other instance fields set before these calls.
 */
#region Using

using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.CommonModels;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.List;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Log;
using SCM.WMS7.Service.SkuManage;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Extensions.Assist;
using Quantum.Framework;
using Action = System.Action;
using Quantum.FrameWorkCore.BaseClass.Service;

#endregion

namespace SCM.WMS7.Service.Outbound
{
    #region

    /// <summary>
    /// 装箱单Service
    /// </summary>
    public partial class ShippingContainerService : BaseService, IShippingContainerService
    {
        /// <summary>
        /// 生成Container明细表
        /// </summary>
        /// <param name="picks"></param>
        /// <returns></returns>
        private List<shipping_container_detail> GenerateContainerDetails(List<shipping_pick_detail> picks)
        {
            // One container line is produced per pick detail, emitted group by group, with the
            // groups keyed by shipping order.
            var allContainerDetail = new List<shipping_container_detail>();

            var pickDetailGroups = picks.GroupBy(n => n.SHIPPING_ORDER_ID).ToList();

            var shippingOrderIds = pickDetailGroups.Select(n => n.Key).ToList();

            // Cached order headers in _shippingOrderList are reused when that field holds any
            // rows; otherwise only the orders referenced by these picks are queried. The next line
            // does the same for order lines.
            var orderList = _shippingOrderList == null || !_shippingOrderList.Any() ? _repo.GetByQuery<shipping_order>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID)) : _shippingOrderList;
            var orderBodyList = _shippingOrderDetailList == null || !_shippingOrderDetailList.Any() ? _repo.GetByQuery<shipping_order_detail>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID)) : _shippingOrderDetailList;

            // SKU master rows are loaded once for all picks and read only for a pick that has no
            // matching order line.
            var skuIds = picks.Select(x => x.SKU_ID).Distinct().ToList();
            var skus = _repo.GetByIDs<sku>(x => x.SKU_ID, skuIds);
            var skuPackSrv = new SkuPackService(_unity);

            foreach (var pickDetails in pickDetailGroups)
            {
                var order = orderList.FirstOrDefault(n => n.SHIPPING_ORDER_ID == pickDetails.Key);

                foreach (var pickDetail in pickDetails)
                {
                    // A PICK_ID entry in pickDetailsDic overrides PICKED_QTY. For example, picked
                    // 10 with a dictionary value of 4 gives a container line of 4, and every total
                    // below is computed from 4.
                    var pickedQty = pickDetailsDic != null && pickDetailsDic.ContainsKey(pickDetail.PICK_ID) ? pickDetailsDic[pickDetail.PICK_ID] : pickDetail.PICKED_QTY;
                   
                    // The order line must match on order id, line id and SKU together; if none
                    // matches, the unit volume and weights come from the owner's SKU record.
                    var orderBodyDetail = orderBodyList.FirstOrDefault(n => n.SHIPPING_ORDER_ID == pickDetails.Key && n.LINE_ID == pickDetail.ORDER_LINE_ID && n.SKU_ID == pickDetail.SKU_ID);
                    sku sku = null;
                    if (orderBodyDetail == null)
                        sku = skus.Find(x => x.OWNER_ID == pickDetail.OWNER_ID && x.SKU_ID == pickDetail.SKU_ID);

                    // Each total is quantity times unit value, and a null unit value counts as 0.
                    // For example, 4 units at VOLUME 0.5 give TOTAL_VOLUME 2. WH_ID and the
                    // container id come from _order, and LINE_ID comes from GetMaxLineId for every
                    // row.
                    var containerDetail = new shipping_container_detail
                                          {
                                              WH_ID = _order.WH_ID,
                                              SHIPPING_CONTAINER_ID = _order.SHIPPING_CONTAINER_ID,
                                              LOT = pickDetail.LOT,
                                              LINE_ID = GetMaxLineId(),
                                              OWNER_ID = pickDetail.OWNER_ID,
                                              SKU_ID = pickDetail.SKU_ID,
                                              SKU_NAME = pickDetail.SKU_NAME,
                                              SHIPPING_ORDER_ID = pickDetail.SHIPPING_ORDER_ID,
                                              SCONTAINER_QTY = pickedQty,
                                              PICK_ID = pickDetail.PICK_ID,
                                              EXTERNAL_ORDER_ID = order.EXTERNAL_ORDER_ID,
                                              WAVE_ID = order.WAVE_ID,
                                              TOTAL_VOLUME = pickedQty * (orderBodyDetail == null ? sku.VOLUME : orderBodyDetail.VOLUME).GetValueOrDefault(),
                                              TOTAL_GROSS_WGT = pickedQty * (orderBodyDetail == null ? sku.GROSS_WGT : orderBodyDetail.GROSS_WGT).GetValueOrDefault(),//OWMS-8083 计算重量
                                              TOTAL_NET_WGT = pickedQty * (orderBodyDetail == null ? sku.NET_WGT : orderBodyDetail.NET_WGT).GetValueOrDefault(),//OWMS-8083 计算重量
                                          };
                    //如果该客户的容器明细按复核数生成 那么把复核数赋值上
                    if (detailIsReview)
                    {
                        containerDetail.REVIEW_QTY = containerDetail.SCONTAINER_QTY;
                    }

                    // Runs after the quantities and totals are set, using the pick's pack id, and
                    // before the customization hook, so the hook sees the computed values.
                    ComputeDimensionForCase(containerDetail, pickDetail.PACK_ID, skuPackSrv);

                    // Optional hook that can adjust each new line with access to its source pick
                    // detail.
                    if (GenerateCustomeizeContainerDetailFunc != null)
                    {
                        GenerateCustomeizeContainerDetailFunc(containerDetail, pickDetail);
                    }

                    allContainerDetail.Add(containerDetail);
                }

            }

            return allContainerDetail;
        }

        /// <summary>
        /// 删除明细
        /// </summary>
        /// <param name="list"></param>
        /// <param name="status"></param>
        public void DeleteDetails(List<ShippingContainerDetailQueryDTO> list, List<int> status = null)
        {
            
            // With no status list, the container must be New; otherwise any of the listed statuses
            // is accepted.
            CheckExist();

            if (StringHelper.IsEmpty(status))
            {
                CheckOrderStatus(ShippingContainerStatus.New);
            }
            else
            {
                CheckOrderStatus(status.ToArray());
            }

            var deleteList = new List<ShippingContainerDetailEditDTO>();
            var dbDetails = GetDetailsById(_order.SHIPPING_CONTAINER_ID);
            // Snapshots each line's quantity, with null taken as 0, before the zeroing below. The
            // map is keyed by the entity object itself.
            orgDetailMap = dbDetails.ToDictionary(n => n, n => n.SCONTAINER_QTY ?? 0);

            var keepDetails = new List<shipping_container_detail>();

            foreach (var detail in dbDetails)
            {
                // Lines are matched by container id and line id; entries in the list that match no
                // stored line are ignored.
                var item = list.FirstOrDefault(n => n.SHIPPING_CONTAINER_ID == detail.SHIPPING_CONTAINER_ID && n.LINE_ID == detail.LINE_ID);

                if (item != null)
                {
                    deleteList.Add(AutoMapperTool.Map<ShippingContainerDetailQueryDTO, ShippingContainerDetailEditDTO>(item));
                    detail.SCONTAINER_QTY = 0; //这个赋为0是为了给更新Shipping_container中的TOTAL_QTY赋值方便以及在SaveChange重算Container的Total数量

                    // When _isCommit is set, the row is deleted through the repository; otherwise
                    // the delete is queued on the unit-of-work wrapper.
                    if(_isCommit){
                        _repo.Delete(detail);
                    }else{
                        _unitOfWorkWrap.Delete(detail);
                    }

                    // keepDetails collects the lines removed in this call and is passed to
                    // ResetLoadForPickDetails after the commit.
                    keepDetails.Add(detail);
                }
            }

            // Because removed lines were zeroed above, this is true when no remaining line has a
            // positive quantity. For example, removing 2 of 3 lines leaves the third at 5, giving
            // false.
            isDeleteAllDetails = !dbDetails.Any(n => n.SCONTAINER_QTY > 0);

            // When this setting's trimmed value is exactly "Y", removing the whole container also
            // requires an empty PICK_MODE; apart from that, both branches do the same work.
            var cfg = CacheMethod.GetSetting("SYS-Tbrarito-10002", unity: _unity);
            if (cfg != null && !string.IsNullOrEmpty(cfg.VALUE) && cfg.VALUE.Trim().Equals("Y")) {
                // The container header and its status rows are removed only for a non-manual
                // creation mode with IsAutoRemoveWhenEmptyDetail set and all lines emptied.
                if (_order.CONTAINER_CREATION_MODE != ShippingContainerCreateMode.Manual && IsAutoRemoveWhenEmptyDetail
                    && isDeleteAllDetails && string.IsNullOrEmpty(_order.PICK_MODE))
                {
                    if (_isCommit)
                    {
                        _repo.Delete(_order);
                        _repo.Delete <shipping_container_status>(n => n.ORDER_ID == _order.SHIPPING_CONTAINER_ID);
                    }
                    else
                    {
                        _unitOfWorkWrap.Delete(_order);
                        // In deferred mode the status rows are loaded first and then queued as
                        // entities, rather than deleted by predicate.
                        var statusItems = _repo.GetByQuery<shipping_container_status>(n => n.ORDER_ID == _order.SHIPPING_CONTAINER_ID);
                        _unitOfWorkWrap.Delete(statusItems);
                    }
                }
                else
                {
                    // The container is kept: its totals are lowered by the deleted lines, and
                    // ResetOrderInfo runs if no quantity remains.
                    UpdateOrderTotal(deleteList, false);

                    if (isDeleteAllDetails)
                    {
                        ResetOrderInfo();
                    }
                }
            } else {
                if (_order.CONTAINER_CREATION_MODE != ShippingContainerCreateMode.Manual && IsAutoRemoveWhenEmptyDetail
                    && isDeleteAllDetails)
                {
                    if (_isCommit)
                    {
                        _repo.Delete(_order);
                        _repo.Delete<shipping_container_status>(n => n.ORDER_ID == _order.SHIPPING_CONTAINER_ID);
                    }
                    else
                    {
                        // Same removal as above, reached when the setting is not "Y", so PICK_MODE
                        // is not checked.
                        _unitOfWorkWrap.Delete(_order);
                        var statusItems = _repo.GetByQuery<shipping_container_status>(n => n.ORDER_ID == _order.SHIPPING_CONTAINER_ID);
                        _unitOfWorkWrap.Delete(statusItems);
                    }
                }
                else
                {
                    UpdateOrderTotal(deleteList, false);

                    if (isDeleteAllDetails)
                    {
                        ResetOrderInfo();
                    }
                }
            }

            // The deletions and total updates are committed before the pick details are touched.
            Commit();

            // Only picks referenced by the removed lines are reset or recounted.
            ResetLoadForPickDetails(keepDetails);
        }

        /// <summary>
        /// Rest拣选单的箱状态
        /// </summary>
        /// <param name="allDetails"></param>
        private void ResetLoadForPickDetails(List<shipping_container_detail> allDetails)
        {
            // 如果明细被移出，那么那个pickid的就没有其他明细分配达到balance的效果

            if (_isMove)
                return;

            // Picks are handled once each, even if several removed lines share a PICK_ID.
            var pickIds = allDetails.Select(n => n.PICK_ID).Distinct().ToList();

            if (pickIds.Count > 0)
            {
                // Reads every container line in any container that carries one of these pick ids,
                // grouped by pick.
                var allRelations = _repo.GetByQuery<shipping_container_detail>(q => pickIds.Contains(q.PICK_ID))
                    .GroupBy(g => g.PICK_ID)
                    .ToDictionary(n => n.Key, n => n.ToList());

                foreach (var relationDetail in allRelations)
                {
                    var picked = new List<shipping_container_detail>(relationDetail.Value);
                    var pickId = relationDetail.Key;
                    var detailGroupPicks = allDetails.Where(w => w.PICK_ID == pickId).ToList();
                    // Removed lines are subtracted by container id and line id, so the result
                    // counts only lines still bound, whether or not the delete has already reached
                    // the database.
                    picked.RemoveAll(n => detailGroupPicks.Any(m => n.SHIPPING_CONTAINER_ID == m.SHIPPING_CONTAINER_ID && n.LINE_ID == m.LINE_ID));

                    // No line still uses this pick, so its load and bind flags, carton type and
                    // sowing fields are cleared.
                    if (picked.Count == 0)
                    {
                        //剔除全部 直接更新shipping_pick_detail
                        CommonMethod.ExecuteUpdateSqlCommand2(_unitofWork, "shipping_pick_detail",
                            new Dictionary<string, string>
                                                                      {
                                                                          {"IS_LOAD", "N"},
                                                                          {"CARTON_TYPE", null},
                                                                          {"IS_BIND_CONTAINER", "N"},
                                                                          {"SOWING_QTY", "0"},
                                                                          {"SOWING_BY", null},
                                                                          {"SOWING_DATE", null}
                                                                      },
                            new Dictionary<string, object>
                                                                      {
                                                                          {"PICK_ID", pickId}
                                                                      });
                    }
                    else
                    {
                        //剔除后仍然有绑定在箱明细上 更新数量
                        CommonMethod.ExecuteUpdateSqlCommand2(_unitofWork, "shipping_pick_detail",
                            new Dictionary<string, string>
                                                                      {
                                                                          {"SOWING_QTY", picked.Sum(n => n.SCONTAINER_QTY).GetValueOrDefault().ToString()}
                                                                      },
                            new Dictionary<string, object>
                                                                      {
                                                                          {"PICK_ID", pickId}
                                                                      });
                    }
                }

                //拣选单没有在allDetails中的 直接剔除
                var unPutPicks = pickIds.Except(allRelations.Keys).ToList();
                // Pick ids with no container line at all get the same reset in a single statement
                // filtered by the id list.
                if (unPutPicks.Count > 0)
                {
                    CommonMethod.ExecuteUpdateSqlCommand(_unitofWork, "shipping_pick_detail",
                           new Dictionary<string, string>
                                                                        {
                                                                          {"IS_LOAD", "N"},
                                                                          {"CARTON_TYPE", null},
                                                                          {"IS_BIND_CONTAINER", "N"},
                                                                          {"SOWING_QTY", "0"},
                                                                          {"SOWING_BY", null},
                                                                          {"SOWING_DATE", null}
                                                                        },
                           new Dictionary<string, List<string>>
                                                                        {
                                                                            {"PICK_ID", unPutPicks}
                                                                        });
                }
            }
        }

        /// <summary>
        /// 设置是否约束状态
        /// </summary>
        /// <param name="isConstrainted"></param>
        public void SetIsConstrainted(bool isConstrainted)
        {
            this.isConstrainted = isConstrainted;

        }

        /// <summary>
        /// 状态回退
        /// </summary>
        /// <param name="status"></param>
        private void CancelOrderStatus(int status)
        {
            // Lowers the status, then clears the begin and end dates of started processes whose
            // SEQ_NO is above the new status value. For example, status 30 resets processes 40 and
            // 50.
            _order.STATUS = status;
            var processes =
                Processes.Where(n => n.SEQ_NO > status && n.EXECUTE_B_DATE != null).ToList();
            if (processes.Count == 0)
            {
                // With nothing to clear, the order is not passed to AutoFillModelData.
                return;
            }

            foreach (var process in processes)
            {
                process.EXECUTE_B_DATE = null;
                process.EXECUTE_E_DATE = null;
                CommonMethod.AutoFillModelData(process, _unity, true, true);
            }

            // The order is filled after its processes, with the same flags.
            CommonMethod.AutoFillModelData(_order, _unity, true, true);
        }

        /// <summary>
        /// 更新订单状态
        /// </summary>
        /// <param name="status"></param>
        /// <param name="isComplete"></param>
        public void UpdateOrderStatus(int status, bool isComplete)
        {
            // The executor and begin time are set only when empty, so repeated calls keep the
            // first values.
            var currentProcess = CurrentProcess;

            if (string.IsNullOrEmpty(currentProcess.EXECUTE_BY))
            {
                currentProcess.EXECUTE_BY = User.UserID;
            }

            if (currentProcess.EXECUTE_B_DATE == null)
            {
                currentProcess.EXECUTE_B_DATE = DateTime.Now;
            }

            if (isComplete)
            {
                currentProcess.EXECUTE_E_DATE = DateTime.Now;
                // On completion, the end time is stamped and the order takes the current process's
                // STATUS.
                _order.STATUS = currentProcess.STATUS;
            }
            else
            {
                currentProcess.EXECUTE_E_DATE = null;

                // When not complete, the order falls back to the SYS_CODE, parsed as an integer,
                // of the process with the highest SEQ_NO below the current one. For example, with
                // current 30 and processes 10 and 20, it uses process 20's code.
                var process = AllProcess.OrderByDescending(n => n.SEQ_NO).FirstOrDefault(n => n.SEQ_NO < currentProcess.SEQ_NO);
                _order.STATUS = Convert.ToInt32(process.SYS_CODE);
            }

            // Only the current process is passed to AutoFillModelData here; _order is not.
            CommonMethod.AutoFillModelData(currentProcess, _unity, true, false);
        }
    }

    #endregion
}
