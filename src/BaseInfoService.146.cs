/*
 * Checks serial numbers against SKU and serial rules before shipping, runs order shipping (with
 * optional auto-allocation, picking, rollback and closing), and merges shipping order detail rows
 * that share chosen fields. The serial check reads the SKU's serial rule, the shipping serial
 * history and the serial inventory through one repository, and returns an empty string for success
 * or a formatted message for the first failure. ShipByOrder builds a JSON WebApiResult string.
 * Each allocate, pick, ship or cancel step runs in its own child container built from the
 * warehouse config and disposed when its block ends.
 */
using Autofac;
using FluentFTP;
using Newtonsoft.Json;
using Quantum.Applications;
using Quantum.Applications.Policy;
using Quantum.Framework;
using Quantum.Framework.Configration;
using Quantum.Framework.Policies;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using EntityFramework.Extensions;
using SCM.Contract.TMS7.IService;
using SCM.WMS7.Model.Models;
using CommonMethod = SCM.WMS7.Service.Common.CommonMethod;
using JsonConvert = Quantum.FrameWorkCore.JsonEx.JsonConvert;
using SCM.Contract.TMS7;
using SCM.WMS7.Service.Processor;
using SCM.Contract.WMS7.IService;
using Panda.DynamicWebApi.Attributes;
using SCM.Contract.Mobile.Service;
using SCM.Contract.Mobile.DTO;
using HandlebarsDotNet;
using Bridero.FrameWorkCore.WebUI.Helper;
using Castle.Core.Configuration;
using SCM.Contract.RoleManage.Service;
using SCM.Contract.RoleManage;
using SCM.Contract.Cloud;
using SCM.Contract.Common;
using System.Data.Common;
using System.Data;
using SCM.Contract.WebWork;
using SCM.WMS7.DTO.Create;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.DTO.Create;
using SCM.WMS7.Service.Tools.Logic;
using SCM.RoleManage.DTO;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 基础资料
    /// </summary>
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// 序列号出货验证
        /// </summary>
        /// <param name="skuId"></param>
        /// <param name="ownerId"></param>
        /// <param name="serialList"></param>
        /// <param name="orderType"></param>
        /// <param name="skuProperty"></param>
        /// <param name="unity"></param>
        /// <param name="checkType"></param>
        /// <returns>返回结果空字符串表示校验OK,否则返回错误提示</returns>
        private string chechSerialShip(string skuId, string ownerId, List<string> serialList, string orderType, string skuProperty, IWmsWorkContext unity, string checkType) {
            // All lookups in this check go through this one repository, taken from the caller's
            // work context, so they read that context's data.
            var repository = unity.Resolve<CrudRepositoryBase>();
            // The SKU rule is keyed by owner and SKU together. A missing rule, a rule with
            // IS_SERIAL other than "Y", or an empty SERIAL_RULE_ID each stops the check with a
            // message formatted with owner and SKU.
            var skurule = repository.GetByID<sku_rule>(ownerId, skuId);
            if (skurule == null)
            {
                return string.Format(WUCS.R("BaseInfoService_000028"), ownerId, skuId);
            }
            if (skurule.IS_SERIAL != "Y")
            {
                return string.Format(WUCS.R("WebApiService_000153"), ownerId, skuId);
            }
            if (string.IsNullOrEmpty(skurule.SERIAL_RULE_ID))
            {
                return string.Format(WUCS.R("BaseInfoService_000032"), ownerId, skuId);
            }

            // The serial rule is mapped into an edit DTO, and SERIAL_BUSINESS and SERIAL_RULE_ID
            // are read from that DTO below.
            var serialrule_m = repository.GetByID<serial_rule>(skurule.SERIAL_RULE_ID);
            var serialrule = new SerialRuleEditDTO();
            WmsAutoMapper.Mapper.Map<serial_rule, SerialRuleEditDTO>(serialrule_m, serialrule);

            // Every requested serial must have a shipping serial history record. Comparing the
            // count of matching records with the count of distinct requested serials is a quick
            // test before the exact set difference is worked out.
            var exsistid = repository.GetQueryableByQuery<shipping_serial_detail_history>(n => serialList.Contains(n.SERIAL_NO),false).ToList();
            if (exsistid.Count != serialList.Distinct().ToList().Count)
            {
                var exsistlist = exsistid.Select(n => n.SERIAL_NO).ToList(); ;
                // Except returns distinct values, so a serial repeated in the input is listed
                // once. Example: input A, B, A with history only for A gives 1 record against 2
                // distinct serials, and the message lists just B. If the counts differ but nothing
                // is missing, the check goes on.
                var nofindlist = serialList.Except(exsistlist);
                if (nofindlist.Any())
                {
                    return string.Format(WUCS.R("WebApiService_000154"),string.Join(", ",nofindlist));
                }
            }

            // An empty serial list matches no history, so both counts are 0 and the method returns
            // "" without entering this loop.
            foreach (string serialnum in serialList)
            {
                // The business code and shipping-type checks below depend only on the rule and the
                // order type, not on the serial. The first serial therefore decides the early ""
                // returns, and each later serial only adds the inventory check.
                if (!serialrule.SERIAL_BUSINESS.Split(',').Contains("30"))
                {
                    return "";
                }

                // A rule with no shipping-type entry for this order type passes the whole list.
                // When several entries match, only the first is used.
                var list = repository.GetByQuery<serial_rule_shipping_type>(n =>
                    n.RULE_ID.Equals(serialrule.SERIAL_RULE_ID) && n.ORDER_TYPE_SC.Equals(orderType));
                if (list.Count == 0)
                {
                    return "";
                }
                var shipping_m = list.First();
                var shipping = new SerialRuleShippingTypeEditDTO();
                WmsAutoMapper.Mapper.Map<serial_rule_shipping_type, SerialRuleShippingTypeEditDTO>(shipping_m, shipping);
                // An empty SKU_PROPERTY on the shipping type accepts any property. Otherwise
                // skuProperty must equal one of its comma-separated values exactly, or the check
                // fails for this serial.
                if (!String.IsNullOrEmpty(shipping.SKU_PROPERTY) && !shipping.SKU_PROPERTY.Split(',').Contains(skuProperty))
                {
                    return string.Format(WUCS.R("WebApiService_000155"), serialnum, skuProperty, shipping.SKU_PROPERTY);
                }

                // An "RF" check type uses the scan flag and any other value uses the shipping
                // flag. The inventory lookup runs only when that flag and the receiving-record
                // flag are both "Y".
                var ischk = false;
                if (checkType == "RF")
                {
                    ischk = shipping.IS_SCAN_CHECK == "Y";
                }
                else
                {
                    ischk = shipping.IS_SHIPPING_CHECK == "Y";
                }
                // The three filters narrow in order, and each failure has its own message: the
                // serial is not in inventory, then none of its rows has status 60, then none of
                // the status 60 rows came from "Receiving".
                if (ischk && shipping.IS_RECEIVING_RECORD_CHECK == "Y")
                {
                    var result = repository.GetByQuery<inv_serial>(n => n.SERIAL_NO.Equals(serialnum));
                    if (result.Count == 0)
                    {
                        return string.Format(WUCS.R("WebApiService_000156"), serialnum);
                    }

                    result = result.Where(n => n.SERIAL_STATUS.Equals(60)).ToList();
                    if (result.Count == 0)
                    {
                        return string.Format(WUCS.R("WebApiService_000157"), serialnum);
                    }

                    result = result.Where(n => n.SERIAL_FROM.Equals("Receiving")).ToList();
                    if (result.Count == 0)
                    {
                        return string.Format(WUCS.R("WebApiService_000158"), serialnum);
                    }
                }
            }
            // Reaching here means every serial passed, or that no inventory check applied to them.
            return "";
        }
        /// <summary>
        /// 根据拣货单号出货
        /// </summary>
        /// <param name="pickids"></param>
        /// <param name="qty"></param>
        /// <param name="wh"></param>
        /// <returns></returns>
        public string ShipByPickID(string pickids, string qty, WHConfigQueryDTO wh)
        {
            // Ships by pick ids and quantity only. No order id, external id or work context is
            // passed, so PickAndShip works out its own context.
            return PickAndShip(false, "", "", "", "", "", null, qty, "", "", "", wh, "", pickids,null,null,null,null,null,null);
        }

        /// <summary>
        /// 根据出货订单号出货
        /// </summary>
        /// <param name="shippingorderid"></param>
        /// <param name="wh"></param>
        /// <param name="isautoallocate"></param>
        /// <returns></returns>
        public string ShipByOrder(string shippingorderid, WHConfigQueryDTO wh,string externalid = "", string isautoallocate = "N", string isautoclose = "N")
        {
            // Holds the JSON returned to the caller. In the auto-allocate branch it is always
            // rebuilt from webApiResult at the end.
            var result = string.Empty;
            if (!String.IsNullOrEmpty(isautoallocate) && isautoallocate.Equals("Y"))
            {
                //尝试自动分配
                string orderid = shippingorderid;
                // A blank order id with an external id resolves to the first matching order id.
                // That resolved id drives allocation, rollback and closing, while PickAndShip
                // still gets the original order id and external id.
                if (string.IsNullOrEmpty(shippingorderid) && !string.IsNullOrEmpty(externalid)) {
                    orderid = _outboundInfoService.GetIdByExtID(unity, externalid).FirstOrDefault();
                }
                // Starts as success, so the pick step runs only when allocation reports no failed
                // entries.
                WebApiResult webApiResult = new WebApiResult()
                {
                    EXEC_RESULT = "Y"
                };
                if (!string.IsNullOrEmpty(orderid))
                {
                    var allocateinfo = new List<SyncResult>();
                    // Allocation runs in its own child scope. Only entries with IS_OK "N" are
                    // kept, and the first one's message becomes the error text.
                    using (var scope = UnityTool.GetCreateChildContainer(ref wh))
                    {
                        var myunity = scope.WorkContext as IWmsWorkContext;
                        var outboundinfoService = myunity.Resolve<OutboundInfoService>();
                        var allocateresult = outboundinfoService.AutoAllocate(orderid,wh, myunity);
                        LogEx.LogInfo("ShipByOrder.AutoAllocate:"+JsonConvert.JsonSerializer(allocateresult));
                        allocateinfo = allocateresult.Where(w => w.IS_OK == "N").ToList();
                    }
                    // Any failed allocation entry cancels the whole order's allocation, and
                    // picking is skipped.
                    if (allocateinfo.Count > 0)
                    {
                        webApiResult = new WebApiResult()
                        {
                            EXEC_RESULT = "N",
                            ERROR_MSG = $"{WUCS.R("WebApiService_000159")}{allocateinfo.FirstOrDefault().ERROR_MSG}"
                        };
                        using (var scope = UnityTool.GetCreateChildContainer(ref wh))
                        {
                            var myunity = scope.WorkContext as IWmsWorkContext;
                            var outboundinfoService = scope.Resolve<OutboundInfoService>();
                            var cancelallocateresult = outboundinfoService.CancelAllocate(orderid,wh, myunity);
                            LogEx.LogInfo("ShipByOrder.CancelAllocate:" + JsonConvert.JsonSerializer(cancelallocateresult));
                        }
                    }
                    else if (webApiResult != null && webApiResult.EXEC_RESULT == "Y")
                    {
                        using (var scope = UnityTool.GetCreateChildContainer(ref wh))
                        {
                            var myunity = scope.WorkContext as IWmsWorkContext;
                            // The first PickAndShip call, with true as its first argument,
                            // performs the pick. Its JSON result is parsed to decide whether to
                            // roll back or to ship.
                            result = PickAndShip(true, shippingorderid, "", "", "", "", null,"","", "", "", wh, externalid,"", null, null, myunity,null,null,null);
                            LogEx.LogInfo("ShipByOrder.Pick:" + JsonConvert.JsonSerializer(result));
                            webApiResult = JsonConvert.DeserializeObject<WebApiResult>(result);
                        }
                        

                        // A result that cannot be read, or reports "N", undoes the pick first and
                        // then the allocation, each in a separate scope.
                        if (webApiResult == null || webApiResult.EXEC_RESULT == "N")
                        {
                            //更新订单拣货单回滚已拣货
                            using (var scope = UnityTool.GetCreateChildContainer(ref wh))
                            {
                                var myunity = scope.WorkContext as IWmsWorkContext;
                                var outboundinfoService = scope.Resolve<OutboundInfoService>();
                                // This rollback uses the resolved orderid, so an order reached
                                // only through externalid is rolled back as well.
                                var cancelpickresult = outboundinfoService.CancelPick(orderid,wh, myunity);
                                LogEx.LogInfo("ShipByOrder.CancelPick:" + JsonConvert.JsonSerializer(cancelpickresult));
                            }
                                
                            //更新订单回滚已分配
                            using (var scope = UnityTool.GetCreateChildContainer(ref wh))
                            {
                                var myunity = scope.WorkContext as IWmsWorkContext;
                                var outboundinfoService = scope.Resolve<OutboundInfoService>();
                                var cancelallocateresult = outboundinfoService.CancelAllocate(orderid,wh, myunity);
                                LogEx.LogInfo("ShipByOrder.CancelAllocate:" + JsonConvert.JsonSerializer(cancelallocateresult));
                            }
                                
                        }
                        else //增加自动关闭
                        {
                            using (var scope = UnityTool.GetCreateChildContainer(ref wh))
                            {
                                var myunity = scope.WorkContext as IWmsWorkContext;
                                // The second call, with false as its first argument, performs the
                                // shipment. Its JSON result is kept as the answer unless closing
                                // fails.
                                result = PickAndShip(false, shippingorderid, "", "", "", "", null, "", "", "", "", wh, externalid, "", null, null, myunity, null, null,null);
                                LogEx.LogInfo("ShipByOrder.Shipping:" + result);
                            }

                            
                            //自动关闭
                            if (!String.IsNullOrEmpty(isautoclose) && isautoclose.Equals("Y"))
                            {
                                // Splits the resolved id list on commas and skips empty entries.
                                // Each id becomes a single-element object array, the row shape
                                // that ShippingOrderStatusUpdate takes. Example: "SO1,,SO2" gives
                                // [["SO1"],["SO2"]].
                                var soinfos = orderid.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList().Select((s) => new object[] { s }).ToList();
                                // A non-empty message from the status update means closing failed.
                                // It replaces the shipping result even when shipping succeeded.
                                string out_massage = _outboundInfoService.ShippingOrderStatusUpdate(soinfos, CommonStatus.Closed, wh);
                                LogEx.LogInfo("ShipByOrder.Close:" + out_massage);
                                if (!string.IsNullOrEmpty(out_massage))
                                {
                                    result = JsonConvert.JsonSerializer(new WebApiResult() { EXEC_RESULT = "N", ERROR_MSG = $"{WUCS.R("WebApiService_000160")}{out_massage}" });
                                }
                            }
                            webApiResult = JsonConvert.DeserializeObject<WebApiResult>(result);
                        }
                    }
                }
                else
                {
                    // Auto-allocation needs an order id. Without one, either given or found
                    // through the external id, nothing is allocated or shipped.
                    webApiResult = new WebApiResult()
                    {
                        EXEC_RESULT = "N",
                        ERROR_MSG = WUCS.R("WebApiService_000161")
                    };
                }
                result = JsonConvert.JsonSerializer(webApiResult);
            }
            else
            {
                //不自动分配
                using (var scope = UnityTool.GetCreateChildContainer(ref wh))
                {
                    var myunity = scope.WorkContext as IWmsWorkContext;
                    // Without auto-allocation the order is shipped directly, with no pick step and
                    // no rollback on failure.
                    result = PickAndShip(false, shippingorderid, "", "", "", "", null,"","", "", "", wh, externalid, "", null, null, myunity, null, null,null);
                    LogEx.LogInfo("ShipByOrder.Shipping:" + result);
                }
                
                //自动关闭
                if (!String.IsNullOrEmpty(isautoclose) && isautoclose.Equals("Y"))
                {
                    // The close id is resolved here only when closing is asked for, because this
                    // branch did not resolve it earlier.
                    string closeid = shippingorderid;
                    if (string.IsNullOrEmpty(shippingorderid) && !string.IsNullOrEmpty(externalid)) {
                        closeid = _outboundInfoService.GetIdByExtID(unity, externalid).FirstOrDefault();
                    }
                    // A null close id, with no order found for the external id, becomes an empty
                    // list, so the status update gets no rows.
                    var soinfos = (closeid ?? string.Empty).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList().Select((s) => new object[] { s }).ToList();
                    string out_massage = _outboundInfoService.ShippingOrderStatusUpdate(soinfos, CommonStatus.Closed, wh);
                    LogEx.LogInfo("ShipByOrder.Close:" + out_massage);
                    // As in the auto-allocate branch, a close failure replaces the shipping result
                    // with an "N" result.
                    if (!string.IsNullOrEmpty(out_massage))
                    {
                        result = JsonConvert.JsonSerializer(new WebApiResult() { EXEC_RESULT = "N", ERROR_MSG = $"{WUCS.R("WebApiService_000160")}{out_massage}" });
                    }
                }
                
            }
            LogEx.LogInfo("ShipByOrder.return:" + result);
            return result;
        }

        #region 分组
        /// <summary>
        /// 出货订单汇总
        /// </summary>
        /// <param name="data"></param>
        /// <param name="groupFieldIds"></param>
        /// <returns></returns>
        public List<ShippingOrderDetailQueryDTO> ToGroupByFieldIds(List<ShippingOrderDetailQueryDTO> data,
            List<string> groupFieldIds)
        {
            // Missing or empty data, or no group fields, returns the input list itself unchanged.
            if (data == null || data.Count == 0 || groupFieldIds == null || !groupFieldIds.Any())
            {
                return data;
            }
            var result = new List<ShippingOrderDetailQueryDTO>();
            var groupFieldName = new Dictionary<string, List<ShippingOrderDetailQueryDTO>>();
            var groupfield = groupFieldIds.ToArray();
            foreach (var dto in data)
            {
                // A new DTO is filled from the row through Extend with the group field list, and
                // the key is generated from that DTO. Rows whose generated keys match fall into
                // one group.
                var newdto = new ShippingOrderDetailQueryDTO();
                newdto.Extend(dto, string.Empty, false, null, groupfield);
                var key = CommonMethod.GenerateUniqueKey(newdto);
                if (!groupFieldName.ContainsKey(key))
                    groupFieldName.Add(key, new List<ShippingOrderDetailQueryDTO>());

                // The original row, not the keyed copy, is stored, so the group's first row keeps
                // all its fields.
                groupFieldName[key].Add(dto);
            }
            foreach (var dtos in groupFieldName)
            {
                // Each group gives one mapped copy of its first row, so the input rows are not
                // changed. Non-summed fields come from that first row.
                var oldone = dtos.Value.First();
                var dto = WmsAutoMapper.Mapper.Map<ShippingOrderDetailQueryDTO, ShippingOrderDetailQueryDTO>(oldone);
                // The six quantity fields are summed over the group. Example: two rows with
                // ORDER_QTY 5 and 3 and the same group fields give one row with ORDER_QTY 8.
                dto.ORDER_QTY = dtos.Value.Sum(d => d.ORDER_QTY);
                dto.ALLOCATED_QTY = dtos.Value.Sum(d => d.ALLOCATED_QTY);
                dto.STOCKUP_QTY = dtos.Value.Sum(d => d.STOCKUP_QTY);
                dto.PICKED_QTY = dtos.Value.Sum(d => d.PICKED_QTY);
                dto.SHIPPED_QTY = dtos.Value.Sum(d => d.SHIPPED_QTY);
                dto.ORIGINAL_QTY = dtos.Value.Sum(d => d.ORIGINAL_QTY);
                result.Add(dto);
            }
            // Only the local parameter is reassigned, and the caller's list is not changed. A new
            // list with one row per group is returned.
            data = result;
            return data;
        }
        #endregion
    }
}
