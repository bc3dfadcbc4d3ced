/*
 * Recomputes the status of each shipping equipment row from the summed quantities of its matching
 * pick detail rows for a comma-separated set of shipping order ids, then commits all changes at
 * once. At the shipping step, when a system setting switch is on, it saves an event log for each
 * equipment row that became shipped or part shipped in this call and queues a background send of
 * the event log. The partial class also hands out its preallocate detail list.
 */
using Quantum.Framework;
using Quantum.Framework.Database.EF;
using Quantum.Framework.SqlBuilder.Base;
using Quantum.Framework.WebApp;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Common;
using SCM.Contract.Common.Models;
using SCM.Contract.WebApi.Client;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.IService;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.PC;
using SCM.WMS7.DTO.PDA;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Common;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.BaseData;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.CustomsDeclaration;
using SCM.WMS7.Service.Inventory;
using SCM.WMS7.Service.Inventory.template;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.WebApi;
using SCM.WMS7.Service.Wms;
using SCM.WMS7.Service.WorkTask;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Outbound
{
    public partial class OutboundFunction : BaseService
    {

        #region 根据发运单的装盘状态,更新设备的装盘状态
        /// <summary>
        /// 根据发运单的装盘状态,更新设备的装盘状态
        /// </summary>
        public void ExecuteEquipmentPick(string shippingorderids, WHConfigQueryDTO wh=null,int step=0)
        {
            var  taskUnity = UnityTool.GetUnityContainer(ref wh);
            taskUnity.Resolve<CrudRepositoryBase>();
            var _shippingPickCrud = taskUnity.Resolve<CrudRepository<shipping_pick_detail>>();
            var shippingEquipmentCrud = taskUnity.Resolve<CrudRepository<shipping_equipment_detail>>();
            var uow = taskUnity.Resolve<UnitOfWork<scmwmsContext>>();
            // Empty entries are dropped, so "A,,B" gives ["A","B"]; an empty string gives no keys,
            // nothing is found and the method returns below.
            List<string> listKey = shippingorderids.Split(",", StringSplitOptions.RemoveEmptyEntries).ToList();
            //获取发运单的设备明细
            var shippingEquipmentList = shippingEquipmentCrud.GetByQuery(q => listKey.Contains(q.SHIPPING_ORDER_ID));
            // With no equipment rows the method returns before any pick lookup, commit or event
            // logging.
            if (!shippingEquipmentList.Any()) return;
            List<shipping_equipment_detail> updatePickEquiList = new List<shipping_equipment_detail>();
            //获取发运单的配货明细
            var shippingPickList = _shippingPickCrud.GetByQuery(q => listKey.Contains(q.SHIPPING_ORDER_ID));
            // Without pick rows nothing is updated or committed, and the logging block below skips
            // every row because the list of updated rows stays empty.
            if (shippingPickList.Count > 0)
            {
                //按有命中或未命中方式的配货明细,重新刷新订单明细的状态
                shippingPickList.ForEach(f => _shippingPickCrud.Reload(f));
                // The key is order id, PICK_UDF3 and PICK_UDF4 joined by "-", with null parts made
                // empty; order "SO1", UDF3 "2", UDF4 "EQ9" gives "SO1-2-EQ9".
                var equipmentNOs = shippingPickList.Select(s => s.SHIPPING_ORDER_ID + "-" + (string.IsNullOrEmpty(s.PICK_UDF3) ? "" : s.PICK_UDF3) + "-" + (string.IsNullOrEmpty(s.PICK_UDF4) ? "" : s.PICK_UDF4)).Distinct().ToList();
                // An equipment row's key uses LINE_ID as an integer, so LINE_ID "02" with
                // equipment "EQ9" on "SO1" also yields "SO1-2-EQ9"; rows with no matching pick key
                // are left untouched.
                foreach (var item in shippingEquipmentList.Where(w => equipmentNOs.Contains(w.SHIPPING_ORDER_ID + "-" + Convert.ToInt32(w.LINE_ID) + "-" + w.EQUIPMENT_NO)).ToList())
                {
                    var listPickItem = shippingPickList.Where(w => (w.SHIPPING_ORDER_ID + "-" + (string.IsNullOrEmpty(w.PICK_UDF3) ? "" : w.PICK_UDF3) + "-" + (string.IsNullOrEmpty(w.PICK_UDF4) ? "" : w.PICK_UDF4)) == (item.SHIPPING_ORDER_ID + "-" + Convert.ToInt32(item.LINE_ID) + "-" + item.EQUIPMENT_NO)).ToList();
                    #region 开始更新发运
                    // The first matching rule wins: shipped 5, allocated 0, picked 2 is
                    // PartShipped; shipped 5 with both others 0 is Shipped; shipped 0, picked 3,
                    // allocated 1 is PartPicked; picked 3, allocated 0 is Picked. If no rule
                    // matches, the status is kept but the row is still updated.
                    if ((listPickItem.Sum(s => s.SHIPPED_QTY) > 0 && (listPickItem.Sum(s => s.ALLOCATED_QTY) > 0 || listPickItem.Sum(s => s.PICKED_QTY) > 0)))
                    {
                        item.EQIPMENT_STATUS = OrderStatus.PartShipped.ToString();
                    }
                    else if (listPickItem.Sum(s => s.SHIPPED_QTY) > 0 && listPickItem.Sum(s => s.ALLOCATED_QTY) == 0 && listPickItem.Sum(s => s.PICKED_QTY) == 0)
                    {
                        item.EQIPMENT_STATUS = OrderStatus.Shipped.ToString();
                    }
                    else if ((listPickItem.Sum(s => s.PICKED_QTY) > 0 && listPickItem.Sum(s => s.ALLOCATED_QTY) > 0))
                    {
                        item.EQIPMENT_STATUS = OrderStatus.PartPicked.ToString();
                    }
                    else if (listPickItem.Sum(s => s.PICKED_QTY) > 0 && listPickItem.Sum(s => s.ALLOCATED_QTY) == 0)
                    {
                        item.EQIPMENT_STATUS = OrderStatus.Picked.ToString();
                    }
                    else if (listPickItem.Sum(s => s.ALLOCATED_QTY) > 0 && listPickItem.Sum(s => s.PICKED_QTY) == 0 && Convert.ToInt32(item.EQIPMENT_STATUS) >= OrderStatus.PartPicked)
                    {
                        item.EQIPMENT_STATUS = ShippingEquipmentStatus.Review;
                    }
                    shippingEquipmentCrud.Update(item);
                    // Only rows ending this pass as Shipped or PartShipped are kept for the event
                    // log step.
                    if (item.EQIPMENT_STATUS== OrderStatus.Shipped.ToString() ||item.EQIPMENT_STATUS == OrderStatus.PartShipped.ToString())
                    {
                        updatePickEquiList.Add(item);
                    }
                    #endregion
                }
                // One commit covers every equipment update made in the loop.
                uow.Commit();
            }
            
            if (step == OrderOptionStep.Shipping && CacheSysSetting.IsSettingSwitchOn(taskUnity, "SYS-ZC-00011"))
            {
                // The user and session are read here, before any background task, and passed to
                // each saved event.
                var loginUserInfo = UserContext.GetLoginUser();
                var sessionId = UserContext.GetUserSessionID();
                var shippingService = taskUnity.Resolve<TorbezaService>();
                var queryStatuses = new List<string> { OrderStatus.PartShipped.ToString(), OrderStatus.Shipped.ToString() };
                // 只需要获取实发数量大于0的记录就可以了（记录有可能是重复的，需要去重）
                var shippingOrders = shippingService.GetVshippingEquipmentList(listKey.ToList(), null, null, queryStatuses).GroupBy(g => new { g.SHIPPING_ORDER_ID, g.EQUIPMENT_NO })
                    .Select(s => s.OrderByDescending(o=>o.ACTUAL_SHIP_DATE).First()).ToList();
                
                foreach (var itemEquip in shippingOrders)
                {
                    // Rows not set to shipped or part shipped in this call, matched by order id
                    // and line id, are not logged.
                    if (!updatePickEquiList.Any(a=>a.SHIPPING_ORDER_ID == itemEquip.SHIPPING_ORDER_ID && a.LINE_ID == itemEquip.SED_LINE_ID))
                    {
                        continue;
                    }
                    MessageTool.SaveEventLog("WMS", C.R("daltenia-出库设备发货"), itemEquip.JsonSerializer(), loginUserInfo, sessionId,wh:wh);
                    // A separate scoped task is queued per logged row, each resolving its own
                    // MessageTool from the container it is given.
                    ScopedTask.Run(taskUnity1 => { taskUnity1.Resolve<MessageTool>().SendEventLog(taskUnity1); });
                }
            }

        }
        #endregion

        /// <summary>
        /// 获取发运预分配明细记录
        /// </summary>
        /// <returns></returns>
        public List<shipping_preallocate_detail> GetPreallocateDetail()
        {
            // The field itself is returned, not a copy, so changes by the caller affect the list
            // held by this class.
            return _preallocateDetails;
        }
    }
}
