/*
 * Two operations that update shipping equipment rows for outbound orders. ShippingConfirm loads
 * the still-unconfirmed equipment rows for the given orders and equipment number. It derives a
 * shipped quantity from the matching pick records and stamps UDF15 only when that quantity equals
 * confirmQty. SendPayMessage loads equipment rows by GUID and resolves each UDF10 against system
 * users, then the driver master. It writes the found phone into UDF3, commits, and starts a
 * background task that saves an event log. Both read through _repo and persist only when
 * _unitofWork.Commit runs.
 */
using SCM.WMS7.DTO;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.IService;

using SCM.WMS7.Model.Models;
using Autofac;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.DTO.Master.Query;
using SCM.WMS7.Service.Log;
using SCM.WMS7.DTO.ICustomsDeclaration.Command;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Service.Tools;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Service.Common;
using Quantum.Applications;
using Quantum.Applications.Enums;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.DTO.IClient.Query;
using SCM.WMS7.Proxy;
using Newtonsoft.Json;
using SCM.WMS7.Service.Tools.HttpUtils;
using SCM.WMS7.DTO.IMessage.Command;
using Quantum.FrameWorkCore.WebUI;
using System.Threading.Tasks;
using GB.XF.Common;
using SCM.WMS7.Log.Monitor;
using SCM.RoleManage.DTO;
using SCM.WMS7.Tool;
using SCM.WMS7.Proxy.HttpProxy;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class TorbezaService : BaseService, ITorbezaService
    {
        /// <summary>
        /// 出场确认(出库)
        /// </summary>
        /// <param name="orderIds">运单ID</param>
        /// <param name="equimentNo">设备编号</param>
        /// <param name="confirmQty">出场确认数量</param>
        /// <param name="udf15">已确认标记</param>
        public void ShippingConfirm(string orderIds, string equimentNo, decimal confirmQty, string udf15)
        {
            // Splits the comma-separated ids and drops empty entries, so "A,,B" yields [A, B].
            var orderIdArry = orderIds.Split(char.Parse(","), StringSplitOptions.RemoveEmptyEntries).ToList();
            // Only rows with UDF16 non-empty, UDF7 "Y" and UDF15 null or empty qualify, so rows
            // already confirmed are excluded and a repeated call throws below.
            var equipmentList = _repo.GetByQuery<shipping_equipment_detail>(q => orderIdArry.Contains(q.SHIPPING_ORDER_ID) && q.EQUIPMENT_NO == equimentNo && q.SHIPPING_EQUIPMENT_UDF16 != null && q.SHIPPING_EQUIPMENT_UDF16 != "" && q.SHIPPING_EQUIPMENT_UDF7 == "Y" && (q.SHIPPING_EQUIPMENT_UDF15 == null || q.SHIPPING_EQUIPMENT_UDF15 == ""));
            if (equipmentList == null || !equipmentList.Any())
            {
                throw new BusinessException("设备信息不存在");
            }
            //对应拣货信息
            var pickList = _repo.GetByQuery<v_shipping_pick_list>(q => orderIdArry.Contains(q.SHIPPING_ORDER_ID), true, true);
            if (pickList == null || !pickList.Any())
            {
                throw new BusinessException("未查询到设备对应的拣货信息");
            }
            // The order type and, below, LOT_ATTR02 are taken from the first pick row only, and
            // they apply to all orders passed in.
            var first = pickList.First();
            var orderType = first.ORDER_TYPE_SC;
            // Pick rows match an equipment row when PICK_UDF3 equals its LINE_ID as a string and
            // PICK_UDF4 equals its EQUIPMENT_NO.
            var pickGroups = pickList.GroupBy(g => new { g.SHIPPING_ORDER_ID, g.PICK_UDF3, g.PICK_UDF4 });//SHIPPING_ORDER_ID^^ORDER_LINE_NO^^EQUIPMENT_NO
            // The default quantity counts distinct non-null LPN ids per equipment row: pick rows
            // with LPNs L1, L1 and L2 for one line and equipment count as 2.
            var shipQty = equipmentList.Sum(s => pickGroups.Where(w => w.Key.SHIPPING_ORDER_ID == s.SHIPPING_ORDER_ID && w.Key.PICK_UDF4 == s.EQUIPMENT_NO && w.Key.PICK_UDF3 == s.LINE_ID.ToString()).Sum(b => b.Select(s1 => s1.LPN_ID).Where(w => !CommonMethod.CheckIsNull(w)).Distinct().Count()));
            if (orderType == "点件出库")
            {
                // A failed parse leaves ch at 0, so an unparsable value is rejected by the same
                // check as a literal zero.
                decimal ch; decimal.TryParse(first.LOT_ATTR02, out ch);
                if (ch == 0)
                {
                    throw new BusinessException("抄码净重格式不正确");
                }
                // For this order type, allocated plus picked plus shipped quantities are summed
                // and divided by ch, and Convert.ToInt32 rounds half to even: 25/10 gives 2, 35/10
                // gives 4.
                shipQty = Convert.ToInt32(equipmentList.Sum(s =>
                    pickGroups.Where(w => w.Key.SHIPPING_ORDER_ID == s.SHIPPING_ORDER_ID && w.Key.PICK_UDF4 == s.EQUIPMENT_NO && w.Key.PICK_UDF3 == s.LINE_ID.ToString())
                    .Sum(s1 => s1.Sum(s2 => s2.ALLOCATED_QTY + s2.PICKED_QTY + s2.SHIPPED_QTY))) / ch);
            }
            LogEx.LogInfo($"ShippingConfirm,confirmQty:{confirmQty},shipQty:{shipQty}");

            // A mismatch throws before any row is modified.
            if (confirmQty != shipQty)
            {
                throw new BusinessException("填写数量与实发数量不一致，出场确认失败！");
            }
            // Only the rows matched above are stamped, and nothing is saved until Commit.
            equipmentList.ForEach(f =>
            {
                f.SHIPPING_EQUIPMENT_UDF15 = udf15;
            });
            _unitofWork.Commit();
        }

        public void SendPayMessage(List<string> guids)
        {
            //基础信息
            var equipments = _repo.GetByQuery<shipping_equipment_detail>(c => guids.Contains(c.GUID));
            if (equipments.Count == 0)
            {
                throw new BusinessException("未找到出库设备信息");
            }
            var orderid = equipments.FirstOrDefault().SHIPPING_ORDER_ID;
            var shipping = _repo.GetByIDAsync<shipping_order>(orderid).Result;
            // UDF10 values are used both as user ids and as driver phone numbers.
            var dm = equipments.Where(c => !string.IsNullOrEmpty(c.SHIPPING_EQUIPMENT_UDF10)).Select(c => c.SHIPPING_EQUIPMENT_UDF10).ToArray();
            // One parameter object serves both lookups: its condition is cleared and replaced
            // between them, and the page size caps each result at 9999 rows.
            var param = new SearchParameters() { PageInfo = new PageInfo() { PageSize = 9999 } };
            param.QueryModel.Items.Add(new ConditionItem() { Field = "UserID", Method = QueryMethod.IN, Value = dm, });
            var users = SCMRoleManageClinet.GetInstance().GetUsers(param);
            param.QueryModel.Items.Clear();
            param.QueryModel.Items.Add(new ConditionItem() { Field = "PHONE", Method = QueryMethod.IN, Value = dm, });
            //司机md表
            var drivers = SCMConfigrationClinet.GetInstance().GetDriverMstListByPage(param);

            var orders = equipments.Select(c => c.SHIPPING_ORDER_ID).Distinct().ToList();
            var equiNos = equipments.Where(x => !string.IsNullOrEmpty(x.EQUIPMENT_NO)).Select(c => c.EQUIPMENT_NO).Distinct().ToList();
            #region 提取vequipQueryDto需要信息
            LogEx.LogInfo("GetVshippingEquipmentList 开始数据读取");
            // View rows for all orders and equipment numbers are fetched once, then matched per
            // item by order id and equipment number.
            var vequipList = GetVshippingEquipmentList(orders, null, equiNos, null);
            LogEx.LogInfo("GetVshippingEquipmentList 数据读取返回：" + JsonConvert.SerializeObject(vequipList));
            #endregion
            // A user with a non-empty mobile wins, then a driver whose PHONE equals UDF10;
            // otherwise the loop throws, and earlier items keep their committed changes.
            foreach (var item in equipments)
            {
                // UDF8 is set before the lookup, so it reaches the database only through a later
                // Commit.
                item.SHIPPING_EQUIPMENT_UDF8 = "Y";//费用检查
                var vequipQueryDto = vequipList.FirstOrDefault(c => c.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && c.EQUIPMENT_NO == item.EQUIPMENT_NO);
                var u = users.FirstOrDefault(c => c.UserID == item.SHIPPING_EQUIPMENT_UDF10 && !string.IsNullOrEmpty(c.Mobile)); //管理账号
                if (u != null)
                {
                    item.SHIPPING_EQUIPMENT_UDF3 = u.Mobile; //电话
                    vequipQueryDto.SHIPPING_EQUIPMENT_UDF3 = u.Mobile; //电话

                    // Commit saves this item's changes, plus any other pending ones, before the
                    // log task is created.
                    _unitofWork.Commit(); //变更更新字段
                    //Task 后台更新
                    var t = new ScopedTask(() =>
                    {
                        // The payload is the view DTO serialized after its UDF3 was set to the
                        // phone.
                        MessageTool.SaveEventLog("WMS", C.R("中储-出库设备费用检查"), JsonConvert.SerializeObject(vequipQueryDto), LoginUser, UserSSID, null, null, null, null, _wh, false, false);
                    });
                    // The task is started here and not awaited, so the method continues with the
                    // next item.
                    t.Start();//开启线程
                }
                else
                {
                    // A driver match uses UDF10 itself as the phone.
                    var d = drivers.Any(c => c.PHONE == item.SHIPPING_EQUIPMENT_UDF10); //司机账号
                    if (d)
                    {
                        item.SHIPPING_EQUIPMENT_UDF3 = item.SHIPPING_EQUIPMENT_UDF10; //电话
                        vequipQueryDto.SHIPPING_EQUIPMENT_UDF3 = item.SHIPPING_EQUIPMENT_UDF10; //电话

                        _unitofWork.Commit(); //变更更新字段
                        //Task 后台更新
                        var t = new ScopedTask(() =>
                        {
                            MessageTool.SaveEventLog("WMS", C.R("中储-出库设备费用检查"), JsonConvert.SerializeObject(vequipQueryDto), LoginUser, UserSSID, null, null, null, null, _wh, false, false);
                        });
                        t.Start();//开启线程
                    }
                    else
                    {
                        // The message names the unresolved UDF10 value.
                        throw new BusinessException("司机信息：" + item.SHIPPING_EQUIPMENT_UDF10 + "在系统中不存在");
                    }
                }
            }
        }
    }
}
