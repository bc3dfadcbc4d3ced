/*
 * Handles automated shipping, scan shipping and weighing-station calls, all working through the
 * shared repository _repo and unit of work _unitofWork. CreateSowingshippingContainer checks the
 * source containers and groups them by the wave of their pick tasks. It then moves a SKU quantity
 * from each container into one merged box per wave, creating that box inside a transaction when no
 * open box with the given box code exists. CheckPreviousPortPicked uses CalcPreviousPort to order
 * grid ports by GRID_PORT_UDF1, and refuses the scan while the port just before the current one
 * still has unfinished details. ModifyWeighingContainer writes weight and size readings onto
 * containers or packing details matched by ID, collects one result per item and commits once at
 * the end.
 */
using SCM.WMS7.DTO;
#region

using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CQRS;
using Quantum.FrameWorkCore.CQRS.Command;
using Quantum.FrameWorkCore.CQRS.Query;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Extensions;
using Quantum.FrameWorkCore.ExtRefex;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WMS7.IService;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.Garbetro;
using SCM.WMS7.DTO.Api.ZcWms;
using SCM.WMS7.DTO.Basic.Query;
using SCM.WMS7.DTO.Block.Query;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Interface.GarbetroShd;
using SCM.WMS7.DTO.Interface.Common;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.TaskPackingBoard;
using SCM.WMS7.DTO.Query.TaskStockBoard;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Basic;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.CustomsDeclaration.Custom;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Tools.RefreshDataSource;
using WmsAutoMapper;

#endregion

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class GarbetroService : BaseService, IGarbetroService, IAppService
    {
        #region 自动化发货接口

        /// <summary>
        /// 下载补货件数大于拣货容器件数的数量
        /// </summary>
        /// <param name="ids"></param>
        public void CreateSowingshippingContainer(List<string> ids, string sku, string Backquant, string Userid, string Boxcode,string CustomerId, string Palno )
        {
            // Any failure in the steps below, including the BusinessExceptions raised by the
            // checks, is rethrown as one BusinessException whose message carries the original text
            // after a prefix.
            try
            {
                // Both holders are overwritten on each pass of the check loop, and
                // shippingContainerStatusModel is reassigned again later when a new box is
                // created.
                var shippingContainerModelOld = new SCM.WMS7.Model.Models.shipping_container();
                var shippingContainerStatusModel = new List<SCM.WMS7.Model.Models.shipping_container_status>();
                //校验容器信息
                foreach (var id in ids)
                {
                    // Each id must exist and have at least one detail row and one status row. The
                    // first id that fails any check aborts the whole call before anything is
                    // written.
                    shippingContainerModelOld = _repo.GetByID<SCM.WMS7.Model.Models.shipping_container>(id);
                    shippingContainerStatusModel = _repo.GetByQuery<SCM.WMS7.Model.Models.shipping_container_status>(s => s.ORDER_ID == id);
                    var shippingContainerDetails = _repo.GetByQuery<SCM.WMS7.Model.Models.shipping_container_detail>(s => s.SHIPPING_CONTAINER_ID == id);
                    if (shippingContainerModelOld == null) throw new BusinessException(C.R("容器"+ id + ",不存在"));
                    if (shippingContainerDetails == null || !shippingContainerDetails.Any()) throw new BusinessException(C.R("容器" + id + "数据有误,没有明细信息"));
                    if (shippingContainerStatusModel == null || !shippingContainerStatusModel.Any()) throw new BusinessException(C.R("容器" + id + "数据有误,流程不存在"));
                }

                // One transaction handle serves every wave. The finally block disposes it and
                // resets it to null, so each new box starts a fresh transaction.
                IDbContextTransaction trans = null;
                //开启事务
                var shippingContainerModel = _repo.Get<SCM.WMS7.Model.Models.shipping_container>(s => s.SCONTAINER_UDF2 == Boxcode && s.STATUS == 11 && s.CUSTOMER_ID == CustomerId && s.CONTAINER_BINDING_TYPE == "40");

                List<SCM.WMS7.Model.Models.shipping_container> showingList = new List<shipping_container>();
                // An open box found just above (status 11, binding type "40", box code in
                // SCONTAINER_UDF2, same customer) becomes the merge target for every wave. When
                // Palno equals the first id, the sources are all requested ids of the customer;
                // otherwise only those whose SCONTAINER_UDF2 equals Palno. Example: ids [A,B] with
                // Palno "A" loads both A and B whatever their UDF2 holds.
                if (Palno == ids.First())
                {
                    showingList = _repo.GetByQuery<SCM.WMS7.Model.Models.shipping_container>(s => ids.Contains(s.SHIPPING_CONTAINER_ID) &&s.CUSTOMER_ID == CustomerId);
                }
                else
                {
                    showingList = _repo.GetByQuery<SCM.WMS7.Model.Models.shipping_container>(s => s.SCONTAINER_UDF2 == Palno && ids.Contains(s.SHIPPING_CONTAINER_ID) && s.CUSTOMER_ID == CustomerId);
                }
                //查询对应的播种信息（复核包装台对应）
                List<string> udf1list = showingList.SelectMany(x => (x.SCONTAINER_UDF1 ?? "").Split(',')).ToList();
                // Each comma-joined task id in a container's SCONTAINER_UDF1 is matched against TASK_ID
                // to find the wave pick tasks it came from. If nothing matches, the call fails here.
                var packingBoardStatusModels = _repo.GetByQuery<SCM.WMS7.Model.Models.wave_pick_task>(x => udf1list.Contains(x.TASK_ID)).ToList();

                if (packingBoardStatusModels == null || !packingBoardStatusModels.Any())
                {
                    throw new BusinessException(C.R("容器" + Palno + "数据有误,没有查到符合条件的数据"));
                }
                //根据播种信息归类容器
                Dictionary<string, List<shipping_container>> sowingDictionary = new Dictionary<string, List<shipping_container>>();
                // Containers are grouped by WAVE_ID, so each wave produces one merged box. A
                // container whose UDF1 ids match no task is left out of every group.
                foreach (var item in packingBoardStatusModels.GroupBy(x => x.WAVE_ID))
                {
                    // A container joins a wave's group when any id in its UDF1 list equals one of
                    // that wave's task ids. Example: UDF1 "T1,T2", with T1 in wave W1 and T2 in
                    // wave W2, places the container under both W1 and W2.
                    var containerList = showingList.Where(x => (x.SCONTAINER_UDF1 ?? "").Split(',').Any(id => item.Select(m => m.TASK_ID).Contains(id))).ToList();
                    // Add throws on a duplicate key, but GroupBy yields each WAVE_ID only once.
                    sowingDictionary.Add(item.Key, containerList);

                }
                // Each wave runs in turn: create the merged box if none exists, move the SKU out
                // of every container in the group, then record the source UDF1 values on an
                // existing box.
                foreach (var item in sowingDictionary)
                {
                    // These instances stay empty when an existing box is used;
                    // shippingContainerModel2 is filled only in the create branch.
                    ShippingContainerEditDTO m = new ShippingContainerEditDTO();
                    shipping_container shippingContainerModel2 = new shipping_container();
                    SCM.WMS7.Model.Models.shipping_container shippingContainerModelNew = new shipping_container();
                    try
                    {
                        // A new box is built only when no existing box was found. It copies the
                        // wave's first container through the DTO m, so every field not overridden
                        // below comes from that container.
                        if (shippingContainerModel == null)
                        {
                            // The transaction spans the box insert and its status rows, so a
                            // failure while copying statuses rolls the box back too.
                            trans = _unitofWork.DataContext.Database.BeginTransaction();
                            shippingContainerModelNew = _repo.GetByID<SCM.WMS7.Model.Models.shipping_container>(item.Value.First().SHIPPING_CONTAINER_ID);
                            // The status rows of the wave's first container serve as the template
                            // for the new box's process flow.
                            shippingContainerStatusModel = _repo.GetByQuery<SCM.WMS7.Model.Models.shipping_container_status>(s => s.ORDER_ID == shippingContainerModelNew.SHIPPING_CONTAINER_ID);
                            // Mapping the entity into the DTO and back into a fresh entity gives a
                            // separate object, so the source container row is not edited.
                            WmsAutoMapper.Mapper.Map(shippingContainerModelNew, m);
                            WmsAutoMapper.Mapper.Map(m, shippingContainerModel2);
                            // GenerateIds is asked for one id; if it returns none, FirstOrDefault
                            // leaves the id null.
                            shippingContainerModel2.SHIPPING_CONTAINER_ID = _containerService.GenerateIds(1).FirstOrDefault();
                            // Status 11, binding type "40" and the box code in SCONTAINER_UDF2 are
                            // the same values the existing-box lookup searches for. A later call
                            // with the same box code and customer therefore merges into this box
                            // instead of creating another.
                            shippingContainerModel2.STATUS = 11;
                            shippingContainerModel2.CONTAINER_BINDING_TYPE = "40";
                            shippingContainerModel2.SCONTAINER_UDF2 = Boxcode;
                            shippingContainerModel2.CREATED_BY = Userid;
                            shippingContainerModel2.TOTAL_QTY = 0;
                            //sCONTAINER_UDF1  改为补货单上的出库单号
                            string[] UDF1list = item.Value.Select(s => s.SCONTAINER_UDF1).Distinct().ToArray();
                            // Distinct removes repeated whole UDF1 strings, not repeated ids
                            // inside them. Example: "T1,T2" and "T1,T2" give "T1,T2", but "T1" and
                            // "T1,T2" give "T1,T1,T2".
                            shippingContainerModel2.SCONTAINER_UDF1 = String.Join(",", UDF1list);
                            CommonMethod.AutoFillModelData(shippingContainerModel2, _unity);
                            _repo.Insert(shippingContainerModel2);
                            // The box is saved inside the open transaction so the status rows that
                            // carry its id can follow.
                            _unitofWork.Commit(true);
                            // Every template status row is copied onto the new box with a fresh
                            // GUID.
                            foreach (var statusItem in shippingContainerStatusModel)
                            {
                                shipping_container_status model = new shipping_container_status();
                                model.GUID = System.Guid.NewGuid().ToString("N");
                                model.WH_ID = statusItem.WH_ID;
                                model.ORDER_ID = shippingContainerModel2.SHIPPING_CONTAINER_ID;
                                model.STATUS = statusItem.STATUS;
                                model.STATUS_NAME = statusItem.STATUS_NAME;
                                model.SEQ_NO = statusItem.SEQ_NO;
                                // Status 10 is stamped as started and finished now, status 12 as
                                // started but still open, and any other status is left with no
                                // execution data.
                                if (statusItem.STATUS == 10)
                                {
                                    model.EXECUTE_B_DATE = DateTime.Now;
                                    model.EXECUTE_E_DATE = DateTime.Now;
                                    model.EXECUTE_BY = Userid;
                                }
                                else if (statusItem.STATUS == 12)
                                {
                                    model.EXECUTE_B_DATE = DateTime.Now;
                                    model.EXECUTE_E_DATE = null;
                                    model.EXECUTE_BY = Userid;
                                }
                                else
                                {
                                    model.EXECUTE_B_DATE = null;
                                    model.EXECUTE_E_DATE = null;
                                    model.EXECUTE_BY = null;
                                }
                                model.CREATED_BY = Userid;
                                model.CREATED_DATE = DateTime.Now;
                                model.UPDATED_BY = Userid;
                                model.UPDATED_DATE = DateTime.Now;
                                //填充一些通用属性
                                CommonMethod.AutoFillModelData(model, _unity);
                                _repo.Insert(model);
                                _unitofWork.Commit(true);
                            }
                            // The transaction commits only after the box and all of its status
                            // copies are saved.
                            trans.Commit();
                        }
                    }
                    catch (Exception ex)
                    {
                        // An error rolls back this wave's box and statuses and ends the call,
                        // while boxes from earlier waves stay committed.
                        if (trans != null) trans.Rollback();
                        throw new BusinessException(C.R(ex.Message));
                    }
                    finally
                    {
                        if (trans != null) { trans.Dispose(); trans = null; }
                    }

                    // Every container in the wave gets the same sku and Backquant, so the quantity
                    // is moved once per container, not split among them. Example: three containers
                    // with Backquant "2" give three moves of 2.
                    foreach (var item2 in item.Value)
                    {
                        //重置箱号
                        SetCartonNo(item2.SHIPPING_CONTAINER_ID);
                        //移箱移SKU
                        List<ShippingContainerMoveSkuDTO> itemsDTOList = new List<ShippingContainerMoveSkuDTO>();
                        // decimal.Parse throws on non-numeric Backquant, and the outer catch wraps
                        // that error. By that point this wave's new box may already be committed.
                        ShippingContainerMoveSkuDTO itemsDTO = new ShippingContainerMoveSkuDTO()
                        {
                            SkuId = sku,
                            Qty = decimal.Parse(Backquant)
                        };
                        itemsDTOList.Add(itemsDTO);
                        // For each container the order is: reset the carton number, set the SKU
                        // list, then merge. The merge targets the existing box when one was found,
                        // otherwise the box created for this wave.
                        SetSplitMergeSkus(itemsDTOList);
                        //合并订单
                        if (shippingContainerModel != null)
                            ShippingContainerSplitMerge(shippingContainerModel.SHIPPING_CONTAINER_ID);
                        else
                            ShippingContainerSplitMerge(shippingContainerModel2.SHIPPING_CONTAINER_ID);
                    }
                    //记录udf1
                    string[] sCONTAINERUDF1list = item.Value.Select(s => s.SCONTAINER_UDF1).Distinct().ToArray();
                    // Only an existing box has its UDF1 extended here; a newly created box got its
                    // UDF1 when it was built.
                    if (shippingContainerModel != null)
                    {
                        if (string.IsNullOrEmpty(shippingContainerModel.SCONTAINER_UDF1))
                        {
                            shippingContainerModel.SCONTAINER_UDF1 = String.Join(",", sCONTAINERUDF1list);
                        }
                        else if(!string.IsNullOrEmpty(shippingContainerModel.SCONTAINER_UDF1))
                        {
                            foreach (var sCONTAINER_UDF1 in sCONTAINERUDF1list)
                            {
                                // Contains is a substring test on the whole joined text. Example:
                                // current "T1,T2" with incoming "T2" stays unchanged, while
                                // incoming "T3" gives "T1,T2,T3".
                                if (!shippingContainerModel.SCONTAINER_UDF1.Contains(sCONTAINER_UDF1))
                                {
                                    shippingContainerModel.SCONTAINER_UDF1 = shippingContainerModel.SCONTAINER_UDF1 + "," + sCONTAINER_UDF1;
                                }
                            }
                        }
                        _repo.Update(shippingContainerModel);
                        // The UDF1 change is committed separately for each wave.
                        _unitofWork.Commit(true);
                    }
                }
            }
            catch (Exception ex)
            {
                // The new message puts a fixed prefix in front of the original error text.
                throw new BusinessException(C.R("操作失败，失败原因" + ex.Message));
            }
        }
        #endregion
        #region 扫描发货接口

        /// <summary>
        /// 扫描装车单发货
        /// </summary>
        /// <param name="loadIdList"></param>
        public void UpdateLoadOrderShippedFlag(List<string> loadIdList)
        {
            // Load ids with no matching row are ignored, and a repeated id still yields only one
            // row because the query filters with Contains.
            var loadOrdList = _repo.GetByQuery<load_order>(
                p => loadIdList.Contains(p.LOAD_ID), true).ToList();

            foreach (var loadOrder in loadOrdList)
            {
                // Orders already flagged "Y" are left untouched, so calling again doesn't re-run
                // AutoFillModelData on them.
                if (!"Y".Equals(loadOrder.LOAD_UDF10))
                {
                    loadOrder.LOAD_UDF10 = "Y";
                    AutoFillModelData(loadOrder);
                    _repo.Update(loadOrder);
                }
            }
            // One commit covers all updated orders; it runs even when nothing changed.
            _unitofWork.Commit(true);
        }

        private void SendShippedWxMessage(load_order loadOrder)
        {
            // The context object is created on the calling thread, and SetTaskContext is the first
            // step inside the task body, before the message is built.
            TaskContextWithWh task = new TaskContextWithWh(_unity);
            var scopedTask = new ScopedTask(() =>
            {
                try
                {
                    task.SetTaskContext();
                    GarbetroLoadShippedMessage message = new GarbetroLoadShippedMessage();
                    message.LOAD_ID = loadOrder.LOAD_ID;
                    message.VIN_NUMBER = loadOrder.VIN_NUMBER;
                    message.BUSINESS_TYPE = "装车单发货";
                    // Without an actual ship date, the current time is used; either value is
                    // formatted as yyyy-MM-dd HH:mm:ss.
                    message.SHIPPED_DATE = loadOrder.ACTUAL_SHIP_DATE.HasValue ? loadOrder.ACTUAL_SHIP_DATE.Value.ToString("yyyy-MM-dd HH:mm:ss") : DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    message.PROCESS_RESULT = "发货成功";

                    // The message is serialized to JSON and saved as an event log entry.
                    MessageTool.SaveEventLog($"WMS", C.R("装车单发货"),
                        JsonConvert.JsonSerializer(message), LoginUser, UserSSID, null, null, null, null,
                        _whModel);
                }
                catch (Exception ex)
                {
                    // Errors are only logged here and never reach the caller of
                    // SendShippedWxMessage.
                    LogEx.LogError(C.R("装车单[" + loadOrder.LOAD_ID + "]发货消息发送失败:" + ex.Message));
                }
            }
            );
            scopedTask.Start();
        }
        #endregion

        #region 自动化称重接口
        /// <summary>
        /// 设置是否任务查询
        /// </summary>
        public void SetIsTaskQuery(bool isTaskQuery)
        {
            // The flag and the query model are kept in instance fields for later calls on the same
            // service object.
            _isTaskQuery = isTaskQuery;
        }

        /// <summary>
        /// 设置查询模型
        /// </summary>
        public void SetQueryModel(QueryModel queryModel)
        {
            _query = queryModel;
        }

        /// <summary>
        /// 拣选互联校验前序拣选口是否完成
        /// </summary>
        /// <param name="taskId"></param>
        /// <param name="pickingPort"></param>
        /// <exception cref="BusinessException"></exception>
        public void CheckPreviousPortPicked(string taskId, string pickingPort)
        {
            TaskExist();
            // The check applies only to tasks of the GarbetroGridPicking mode.
            CheckTaskTypes(new[] { (WavePickTaskMode.GarbetroGridPicking).Ordinal().ToString() });

            // The candidate ports are the distinct non-null WAVE_PICK_TASK_DETAIL_UDF2 values of
            // the task's details.
            var pickingPorts = AllPickTaskDetails.Select(p => p.WAVE_PICK_TASK_DETAIL_UDF2).Distinct().RemoveNull().ToList();
            //校验输入需扫描拣选口
            var previousPort = CalcPreviousPort(pickingPorts, pickingPort, LocDirection.BitToTop);

            // An empty result means the current port is first in order, so there is no earlier
            // port to wait for.
            if (string.IsNullOrWhiteSpace(previousPort))
            {
                return;
            }

            // Pick statuses 30 and 160 count as done. A null status becomes 0 through
            // GetValueOrDefault and so counts as unfinished.
            var noStatus = new List<decimal> { 30, 160 };
            var previousPortDetails = AllPickTaskDetails.Where(
                p => p.WAVE_PICK_TASK_DETAIL_UDF2 == previousPort && !noStatus.Contains(p.PICK_STATUS.GetValueOrDefault()))
                .ToList();

            // ToList never returns null, so any remaining detail on the previous port blocks the
            // scan.
            if (previousPortDetails != null && previousPortDetails.Any())
            {
                //如果不为空则说明拣选口未完成
                throw new BusinessException(C.R("任务ID[" + _canPickTaskData.TASK_ID + "]弹出口[" + previousPort + "]拣货任务未完成,请检查!"));
            }
        }

        /// <summary>
        /// 根据顺序集合和当前口
        /// 计算出对应的上一口
        /// </summary>
        /// <param name="portList"></param>
        /// <param name="currentPort"></param>
        /// <param name="direction"></param>
        /// <exception cref="BusinessException"></exception>
        public string CalcPreviousPort(List<string> portList, string currentPort, LocDirection direction = LocDirection.BitToTop)
        {
            // A null or empty port list, or an empty current port, is rejected before any query
            // runs.
            if (portList == null || !portList.Any() || string.IsNullOrEmpty(currentPort))
            {
                throw new BusinessException(C.R("拣选口参数有误"));
            }

            var type = "20";

            // Only ports of type "20" among the given ids are used, sorted ascending by
            // GRID_PORT_UDF1; that order defines which port comes before which.
            var wavePickingPorts = _repo.GetQueryableByQuery<grid_port>(p => portList.Contains(p.GRID_PORT_ID) && p.GRID_PORT_TYPE == type).OrderBy(p => p.GRID_PORT_UDF1).ToList();

            // The current port must be one of these type "20" ports, or the call fails.
            if (wavePickingPorts.FirstOrDefault(p => p.GRID_PORT_ID == currentPort) == null)
            {
                throw new BusinessException(C.R("拣选口" + currentPort + "不存在,请检查！"));
            }

            var portIdList = wavePickingPorts.Select(n => n.GRID_PORT_ID).Distinct().ToList();

            // Example: ports sorted P1, P2, P3 with current P3 gives index 2 and returns P2;
            // current P1 gives index 0 and returns an empty string.
            int index = portIdList.IndexOf(currentPort);

            if (index == 0)
            {
                //说明是底线上一口不存在
                return string.Empty;
            }

            return portIdList[index - 1];
        }
        #region 称重台
        /// <summary>
        /// 称重台修改信息
        /// </summary>
        /// <param name="automaticWeighingDTOs">推送数据集合</param>
        public List<SyncResult> ModifyWeighingContainer(List<AutomaticWeighingDTO> automaticWeighingDTOs)
        {
            // Results come back one per input item, in input order.
            var syncResults = new List<SyncResult>();
            var doids = automaticWeighingDTOs.Where(x => !String.IsNullOrWhiteSpace(x.ID))?.Select(x => x.ID).Distinct().ToList();
            // When every ID is blank, each input gets an "N" result and nothing is read or
            // committed.
            if (!doids.Any())
            {
                return automaticWeighingDTOs.Select(x => new SyncResult { DATA_ID = x.ID, IS_OK = "N", ERROR_MSG = C.R("ID不能为空") }).ToList();

            }
            // Both tables are loaded in bulk with the same ID list, because an ID may be either a
            // container id or a waybill number.
            var shippingContainers = _repo.GetByIDs<shipping_container>(x => x.SHIPPING_CONTAINER_ID, doids);
            var shippingPackingDetails = _repo.GetByIDs<shipping_packing_detail>(x => x.WAYBILL_NO, doids);
            foreach (var item in automaticWeighingDTOs)
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(item.ID))
                    {
                        syncResults.Add(new SyncResult { DATA_ID = item.ID, IS_OK = "N", ERROR_MSG = C.R("ID不能为空") });
                        continue;
                    }
                    // A container match takes precedence over a packing detail whose waybill
                    // number has the same value.
                    var shippingContainer = shippingContainers.Find(x => x.SHIPPING_CONTAINER_ID == item.ID);
                    if (shippingContainer != null)
                    {
                        UpdateWeighingContainer(shippingContainer, item);
                        syncResults.Add(new SyncResult { DATA_ID = item.ID, IS_OK = "Y" });
                        continue;
                    }
                    var shippingPackingDetail = shippingPackingDetails.Find(x => x.WAYBILL_NO == item.ID);
                    if (shippingPackingDetail != null)
                    {
                        UpdateWeighingPackingDetail(shippingPackingDetail, item);
                        syncResults.Add(new SyncResult { DATA_ID = item.ID, IS_OK = "Y" });
                        continue;
                    }
                    syncResults.Add(new SyncResult { DATA_ID = item.ID, IS_OK = "N", ERROR_MSG = C.R("单号在WMS系统不存在") });

                }
                catch (Exception ex)
                {
                    // A failure is recorded for its own item and the loop continues; updates made
                    // for other items stay pending for the final commit.
                    syncResults.Add(new SyncResult { DATA_ID = item.ID, IS_OK = "N", ERROR_MSG = C.R(ex.Message) });
                }
            }
            // One commit saves every successful update; if it throws, no result list is returned.
            _unitofWork.Commit(true);
            return syncResults;
        }

        private void UpdateWeighingContainer(shipping_container shippingContainer, AutomaticWeighingDTO automaticWeighingDTO)
        {
            // Only positive readings replace stored values; zero, negative or missing readings
            // keep the current ones. Example: Weight 0 with Length 35 leaves TOTAL_GROSS_WGT
            // unchanged and sets LENGTH to 35.
            shippingContainer.TOTAL_GROSS_WGT = automaticWeighingDTO.Weight > 0 ? automaticWeighingDTO.Weight : shippingContainer.TOTAL_GROSS_WGT;
            shippingContainer.TOTAL_VOLUME = automaticWeighingDTO.Volume > 0 ? automaticWeighingDTO.Volume : shippingContainer.TOTAL_VOLUME;
            shippingContainer.LENGTH = automaticWeighingDTO.Length > 0 ? automaticWeighingDTO.Length : shippingContainer.LENGTH;
            shippingContainer.WIDTH = automaticWeighingDTO.Width > 0 ? automaticWeighingDTO.Width : shippingContainer.WIDTH;
            shippingContainer.HEIGHT = automaticWeighingDTO.Height > 0 ? automaticWeighingDTO.Height : shippingContainer.HEIGHT;
            // A null Date keeps the existing SCONTAINER_UDF20; otherwise the reading time is
            // stored as yyyy-MM-dd HH:mm:ss text.
            shippingContainer.SCONTAINER_UDF20 = automaticWeighingDTO.Date?.ToString("yyyy-MM-dd HH:mm:ss") ?? shippingContainer.SCONTAINER_UDF20;
            CommonMethod.AutoFillModelData(shippingContainer, _unity);
            // Nothing is committed here; ModifyWeighingContainer commits after its loop.
            _repo.Update(shippingContainer);
        }
        #endregion



        #endregion
    }
}
