/*
 * After outbound orders ship, this method works out the status of the equipment bound to those
 * orders from their pick details, and then the status of the packing (load) orders that hold those
 * pick details. The pick rows read at the start serve both stages. The equipment stage runs only
 * when equipment rows exist and commits once at its end. At the shipping step, if a system setting
 * is on, it also logs and pushes the equipment that shipped in this call. The load stage updates
 * load details, headers, shipped-status node records, linked shipping orders and, for container
 * loads, the container and its node record, then commits a second time.
 */
namespace SCM.WMS7.Service.Outbound
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Quantum.Framework;
    using Quantum.Framework.Core.Utilities.Mapper;
    using Quantum.FrameWorkCore.BaseClass.Service;
    using Quantum.FrameWorkCore.EFEx;
    using Quantum.FrameWorkCore.ExceptionEx;
    using Quantum.FrameWorkCore.UserSession;
    using SCM.WMS7.DTO;
    using SCM.WMS7.DTO.Enum;
    using SCM.WMS7.DTO.Models;
    using SCM.WMS7.LinqExtend;
    using SCM.WMS7.Model.Models;
    using SCM.WMS7.Service.CustomsDeclaration;
    using SCM.WMS7.Service.Common.Cache;
    
    using SCM.WMS7.Service.Tools;
    using Quantum.FrameWorkCore.Serializer.Response;
    using Quantum.FrameWorkCore.CommonModels;
    using Quantum.FrameWorkCore;
    using Quantum.FrameWorkCore.NlogLog;
    using SCM.CLOUD.DTO.ERP;
    using SCM.WMS7.Service.IAL;
    using Quantum.FrameWorkCore.WebUI;
    using SCM.RoleManage.DTO;

    public partial class OutboundFunction: BaseService
	{
        #region 出库单发货时检查设备是否要写入发货，装箱单状态是否写入已全部发货

        /// <summary>
        /// 出库单发货后检查设备发货状态
        /// </summary>
        public void CheckUpdateEquAndLoadStatus(List<string> shippingOrderIds, string userid, WHConfigQueryDTO wh = null, int step = 0)
        {
            // Every service below comes from this child container's work context, so the
            // repository updates and the two commits of the unit of work go through one context;
            // wh is passed by ref and may be filled in here.
            using (var child = UnityTool.GetCreateChildContainer(ref wh))
            {
                var wmsWorkContext = child.WorkContext as IWmsWorkContext;
                var CrudRepository = wmsWorkContext.Resolve<CrudRepositoryBase>();
                var outCommonService = wmsWorkContext.Resolve<OutboundCommonMethod>();
                var unitOfWork = wmsWorkContext.Resolve<UnitOfWork<Model.Models.scmwmsContext>>();
                // The user and session ID are read only to write the equipment event log further
                // down.
                var userinfo = UserContext.GetLoginUser();
                var uniquekey = UserContext.GetUserSessionID();
                //获取出库单出库明细
                var pickList = CrudRepository.GetByQuery<shipping_pick_detail>(q => shippingOrderIds.Contains(q.SHIPPING_ORDER_ID));
                //获取出库单设备绑定信息
                var equipmentList = CrudRepository.GetByQuery<shipping_equipment_detail>(q => shippingOrderIds.Contains(q.SHIPPING_ORDER_ID));
                // Holds the equipment whose status ends up Shipped or PartShipped in this call, so
                // the later push only covers equipment touched here.
                List<shipping_equipment_detail> finishEquips = new List<shipping_equipment_detail>();
                // With no equipment rows, the whole equipment stage is skipped, including its
                // commit and the push, but the load stage below still runs.
                if (equipmentList.Count > 0)
                {
                    //循环出库单
                    foreach (var item in shippingOrderIds)
                    {
                        //出库单对应的设备绑定信息
                        var currentEquList = equipmentList.Where(w => w.SHIPPING_ORDER_ID == item).ToList();
                        if (currentEquList.Count > 0)
                        {
                            //循环设备信息
                            foreach (var equitem in currentEquList)
                            {
                                //找到当前出库单、行ID、设备号对应的出库明细
                                var currentPickList = pickList.Where(f => f.SHIPPING_ORDER_ID == item && f.PICK_UDF3 == equitem.LINE_ID.ToString() && f.PICK_UDF4 == equitem.EQUIPMENT_NO).ToList();
                                // A pick row belongs to an equipment when PICK_UDF3 equals the
                                // equipment LINE_ID as text and PICK_UDF4 equals its equipment
                                // number.
                                if (currentPickList != null && currentPickList.Count > 0)
                                {
                                    //找到所有当前的明细状态
                                    List<int> statusList = currentPickList.Where(w => w.ORDER_STATUS_SC != CommonStatus.Closed).Select(s => s.ORDER_STATUS_SC).Distinct().ToList();
                                    // Closed rows are left out. If every matching pick row is
                                    // closed, the status list is empty and the equipment keeps its
                                    // status, though it is still saved below.
                                    if (statusList.Count > 0)
                                    {
                                        // Shipped only when every distinct open status is at or
                                        // above Shipped; for example {Shipped} gives Shipped.
                                        if (statusList.Count == statusList.Where(w => w >= OrderStatus.Shipped).Count())
                                        {
                                            //当前设备的所有出库明细的状态都是发货（单据发货）
                                            equitem.EQIPMENT_STATUS = OrderStatus.Shipped.ToString();
                                        }
                                        else if (statusList.Count > 0 && statusList.FirstOrDefault(w => w > OrderStatus.Picked) != default(int))
                                        {
                                            // Reached when not all statuses have shipped but one
                                            // lies above Picked; for example {Picked, Shipped}
                                            // gives PartShipped.
                                            equitem.EQIPMENT_STATUS = OrderStatus.PartShipped.ToString();
                                        }
                                        else if (statusList.Count > 0 && statusList.Count == statusList.Where(w => w == OrderStatus.Picked).Count())
                                        {
                                            // Every distinct status is exactly Picked, so the
                                            // equipment is fully picked.
                                            equitem.EQIPMENT_STATUS = OrderStatus.Picked.ToString();
                                        }
                                        else if (statusList.Count > 0 && statusList.FirstOrDefault(w => w > OrderStatus.Allocated) != default(int))
                                        {
                                            // Some status lies above Allocated without the
                                            // equipment being fully picked, so it becomes
                                            // PartPicked. If no branch matches, the status stays
                                            // as it was.
                                            equitem.EQIPMENT_STATUS = OrderStatus.PartPicked.ToString();
                                        }
                                    }
                                    //更新设备状态
                                    CrudRepository.Update(equitem);
                                }
                                // This check also runs when no pick rows matched, so equipment
                                // already Shipped or PartShipped from earlier is still collected
                                // for the push.
                                if (equitem.EQIPMENT_STATUS == OrderStatus.Shipped.ToString() || equitem.EQIPMENT_STATUS == OrderStatus.PartShipped.ToString())
                                {
                                    finishEquips.Add(equitem);
                                }
                            }
                            //当前出库单的设备发货后处理
                            outCommonService.ShippingOrderOperationNew(item, string.Empty, "Outbound_000304", string.Empty, "Outbound_000305", wmsWorkContext);
                        }
                    }
                    // One commit covers all equipment updates and the per-order operations run
                    // above.
                    unitOfWork.Commit(true);
                    #region 处理后台部分设备推送

                    // Only the shipping step pushes equipment data; other steps stop after the
                    // status update.
                    if(step == OrderOptionStep.Shipping)
                    {
                        //面单发货节点处理
                        if (CacheSysSetting.IsSettingSwitchOn(wmsWorkContext, "SYS-ZC-00011"))
                        {
                            //设备发货数据推送
                            List<string> equipmentStatus = new List<string>() { OrderStatus.PartShipped.ToString(), OrderStatus.Shipped.ToString() };
                            // Reads the equipment view rows for these orders, limited to the
                            // PartShipped and Shipped equipment states.
                            var allList = wmsWorkContext.Resolve<TorbezaService>().GetVshippingEquipmentList(shippingOrderIds, null, null, equipmentStatus);
                            // Keeps one row per order and equipment number, the one with the
                            // latest ACTUAL_SHIP_DATE, so a piece of equipment shipped in several
                            // lines is pushed once.
                            var allGroupList = allList.GroupBy(g => new { g.SHIPPING_ORDER_ID, g.EQUIPMENT_NO }).Select(s => s.OrderByDescending(o => o.ACTUAL_SHIP_DATE).First()).ToList();
                            foreach (var itemEquip in allGroupList.ToList())
                            {
                                // Only rows whose order and SED_LINE_ID match equipment collected
                                // in this call are pushed; other shipped equipment on the same
                                // orders is skipped.
                                if (finishEquips.Any(a => a.SHIPPING_ORDER_ID == itemEquip.SHIPPING_ORDER_ID && a.LINE_ID == itemEquip.SED_LINE_ID))
                                {
                                    // The serialized view row is saved as an event log under the
                                    // current user and session.
                                    MessageTool.SaveEventLog("WMS", C.R("中储-出库设备发货"), Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(itemEquip), userinfo, uniquekey, wh: wh);
                                    // Sending runs on a separate scoped task with its own work
                                    // context, one task for each matched row.
                                    ScopedTask.Run((IWmsWorkContext taskUnity) =>
                                    {
                                        taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);
                                    });
                                }
                            }
                        }
                    }
                    #endregion

                }
                //校验装箱单是否全部发货状态
                var loadlist = CrudRepository.GetByQuery<load_order_detail>(q => shippingOrderIds.Contains(q.SHIPPING_ORDER_ID));
                // The load stage runs whether or not equipment existed, but only for orders linked
                // to a load detail.
                if (loadlist.Count > 0)
                {
                    //获取所有装箱单ID
                    var loadids = loadlist.Select(s => s.LOAD_ID).Distinct().ToList();
                    var loadHeadList = CrudRepository.GetByQuery<load_order>(q => loadids.Contains(q.LOAD_ID));
                    var loadDetailAllList = CrudRepository.GetByQuery<load_order_detail>(q => loadids.Contains(q.LOAD_ID));
                    // Only the Shipped node record of each load is fetched; it is the record that
                    // gets the execution times below.
                    var loadStatusList = CrudRepository.GetByQuery<load_status>(q => loadids.Contains(q.ORDER_ID) && q.STATUS == LoadOrderStatus.Shipped);
                    // loadDetailList is a deferred query over the fetched rows, so the status
                    // changes made in its loop show up when it is counted again.
                    foreach (var item in loadHeadList)
                    {
                        //当前装箱单的所有明细
                        var loadDetailList = loadDetailAllList.Where(w => w.LOAD_ID == item.LOAD_ID);
                        //循环所有明细
                        foreach (var detailitem in loadDetailList)
                        {
                            //当前明细的拣货数据
                            var pickrow = pickList.FirstOrDefault(f => f.PICK_ID == detailitem.PICK_ID);
                            // A detail whose pick ID is not among this call's pick rows is left
                            // untouched but still counts below with its stored status.
                            if (pickrow != null)
                            {
                                //出库明细状态是发货，则设置装箱单的明细状态为发货
                                if (pickrow.ORDER_STATUS_SC == OrderStatus.Shipped)
                                {
                                    // A pick that has not shipped does not reset the detail; only
                                    // Shipped is written here.
                                    detailitem.LOAD_STATUS = LoadOrderStatus.Shipped.ToString();
                                }
                                // The detail is saved even when its status did not change.
                                CrudRepository.Update(detailitem);
                            }
                        }
                        //当前装箱单的所有发货状态的明细
                        var currentloadlist = loadDetailList.Where(w => w.LOAD_STATUS == LoadOrderStatus.Shipped.ToString()).ToList();
                        //当前装箱单的所有明细数量=发货明细数量，则设置装箱单为全部发货
                        if (currentloadlist.Count == loadDetailList.Count())
                        {
                            // All details shipped gives a fully shipped load; for example 3 of 3
                            // gives Shipped, 1 of 3 gives PartShipped, and 0 leaves status and
                            // ship date unchanged.
                            item.LOAD_STATUS = LoadOrderStatus.Shipped.ToString();
                            //设置实际发货时间
                            item.ACTUAL_SHIP_DATE = DateTime.Now;
                        }
                        else if (currentloadlist.Count > 0)//当前装箱单的发货明细数量>0,设置装箱单部分发货
                        {
                            item.LOAD_STATUS = LoadOrderStatus.PartShipped.ToString();
                            // The ship date is overwritten with the current time on every call
                            // that finds the load partly shipped.
                            item.ACTUAL_SHIP_DATE = DateTime.Now;
                        }
                        //更新装箱单
                        CrudRepository.Update(item);
                        //返回装箱单当前状态记录写入节点
                        var loadFinish = loadStatusList.FirstOrDefault(f => f.ORDER_ID == item.LOAD_ID);
                        // With no Shipped node record, the node timing is skipped but the rest
                        // still runs.
                        if (loadFinish != null)
                        {
                            if (item.LOAD_STATUS == LoadOrderStatus.Shipped.ToString())
                            {
                                // An existing start time is kept, and DateTime.MaxValue is treated
                                // as unset. A full shipment also stamps the end time and the
                                // executor.
                                loadFinish.EXECUTE_B_DATE = (loadFinish.EXECUTE_B_DATE == null || loadFinish.EXECUTE_B_DATE == DateTime.MaxValue ? DateTime.Now : loadFinish.EXECUTE_B_DATE);
                                loadFinish.EXECUTE_E_DATE = DateTime.Now;
                                loadFinish.EXECUTE_BY = userid;
                            }
                            else if (item.LOAD_STATUS == LoadOrderStatus.PartShipped.ToString())
                            {
                                // A partial shipment sets the start time and executor but leaves
                                // the end time open.
                                loadFinish.EXECUTE_B_DATE = (loadFinish.EXECUTE_B_DATE == null || loadFinish.EXECUTE_B_DATE == DateTime.MaxValue ? DateTime.Now : loadFinish.EXECUTE_B_DATE);
                                loadFinish.EXECUTE_BY = userid;
                            }
                            // If the load is neither Shipped nor PartShipped, the record is only
                            // auto-filled and saved, with no timing change.
                            AutoFillModelData(loadFinish);
                            CrudRepository.Update(loadFinish);
                        }
                        //更新装箱单关联出库单的状态
                        var orderids = loadDetailList.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                        // Each distinct shipping order on this load gets the operation with the
                        // load message codes, including orders that were not in shippingOrderIds.
                        foreach (var orderitem in orderids)
                        {
                            outCommonService.ShippingOrderOperationNew(orderitem, string.Empty, "Outbound_000306", string.Empty, "Outbound_000307", wmsWorkContext);
                        }
                        //如果装箱单是容器装箱
                        if (item.LOAD_MODE == "10")
                        {
                            // Load mode "10" is container packing, so each distinct shipping
                            // container on the load follows the load's status.
                            var menufacids = loadDetailList.Select(s => s.SHIPPING_CONTAINER_ID).Distinct().ToList();
                            if (menufacids != null && menufacids.Count > 0)
                            {
                                for (int j = 0; j < menufacids.Count; j++)
                                {
                                    string scontid = menufacids[j];
                                    // A container ID with no matching record is skipped.
                                    var contentr = CrudRepository.GetByID<shipping_container>(scontid);
                                    if (contentr != null)
                                    {
                                        if (item.LOAD_STATUS == LoadOrderStatus.Shipped.ToString())
                                        {
                                            // Shipped and PartShipped map directly; any other load
                                            // status returns the container to Load.
                                            contentr.STATUS = ShippingContainerStatus.Shipped;
                                        }
                                        else if (item.LOAD_STATUS == LoadOrderStatus.PartShipped.ToString())
                                        {
                                            contentr.STATUS = ShippingContainerStatus.PartShipped;
                                        }
                                        else
                                        {
                                            contentr.STATUS = ShippingContainerStatus.Load;
                                        }
                                        CrudRepository.Update(contentr);
                                        //取得容器明细对应的主信息记录，然后根据状态更新相关执行人、执行时间节点
                                        var contentinfo = CrudRepository.Get<shipping_container_status>(s => s.ORDER_ID == scontid && s.STATUS == ShippingContainerStatus.Shipped);
                                        // The container's Shipped node record is updated to match
                                        // its new status; if it is missing, only the container
                                        // itself changes.
                                        if (contentinfo != null)
                                        {
                                            if (contentr.STATUS == ShippingContainerStatus.Shipped)
                                            {
                                                // Full shipment keeps any existing start time
                                                // (MaxValue counts as unset) and stamps the end time
                                                // and executor.
                                                contentinfo.EXECUTE_B_DATE = (contentinfo.EXECUTE_B_DATE == null || contentinfo.EXECUTE_B_DATE == DateTime.MaxValue ? DateTime.Now : contentinfo.EXECUTE_B_DATE);
                                                contentinfo.EXECUTE_E_DATE = DateTime.Now;
                                                contentinfo.EXECUTE_BY = userid;
                                            }
                                            else if (contentr.STATUS != ShippingContainerStatus.Load)
                                            {
                                                // Partial shipment sets the start time and executor
                                                // and clears the end time.
                                                contentinfo.EXECUTE_B_DATE = (contentinfo.EXECUTE_B_DATE == null || contentinfo.EXECUTE_B_DATE == DateTime.MaxValue ? DateTime.Now : contentinfo.EXECUTE_B_DATE);
                                                contentinfo.EXECUTE_E_DATE = null;
                                                contentinfo.EXECUTE_BY = userid;
                                            }
                                            else
                                            {
                                                // A container back in Load has its start time, end
                                                // time and executor cleared.
                                                contentinfo.EXECUTE_B_DATE = null;
                                                contentinfo.EXECUTE_E_DATE = null;
                                                contentinfo.EXECUTE_BY = null;
                                            }
                                            AutoFillModelData(contentinfo);
                                            CrudRepository.Update(contentinfo);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // A second commit saves the load, node, order and container updates; it runs
                    // only when load details were found.
                    unitOfWork.Commit(true);
                }
            }
        }

        #endregion

    }
}
