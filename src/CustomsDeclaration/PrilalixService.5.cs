/*
 * Helpers behind a service that handles returns against borrowed-in receipts and batch checks and
 * audits of shipping orders. Each receipt's outstanding return amount lives as text in R_UDF11:
 * GetWaitReturnsQty reads it, the two CalcCurrentWaitQty overloads spread a return over receipts
 * in ascending receipt-id order, FillWaitQty and GetReturnDatas write and read that split in a
 * shipping order's SO_UDF18, and UpdateWaitReturnQty deducts it. The batch helpers share the
 * _orders field: SetDefaultValue normalises it, CheckBatchSaveShippingOrder requires one owner and
 * one order type, and FullSkuOwnerId copies that owner's SKU owner onto every order. AuditOrder
 * completes the step-170 confirm node of one order. Join, CutoutStart, HttpPost and GetUsers are
 * general reflection, HTTP and user-lookup helpers.
 */
using SCM.WMS7.DTO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Flurl.Http;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.Tasks;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class PrilalixService : BaseService, IPrilalixService
    {
        /// <summary>
        /// Copies string values from the properties of extend onto same-named properties of source,
        /// where the source name is prefix plus the extend name with ePrefix cut off. A non-blank
        /// existing value is treated as a splitStr-separated list, and the new value is appended
        /// only if it is not already there. For example, with old "A,B", new "C" gives "A,B,C" and
        /// new "B" leaves "A,B" as it is.
        /// </summary>
        private void Join<TSource, TDestination>(TSource source, TDestination extend, string prefix, bool isNullSet = false, string splitStr = ",", string ePrefix = null,
            params string[] extendRestrictNames)
        {
            // The extend type's properties drive the loop, so source properties with no
            // counterpart in extend are never touched.
            List<PropertyInfo> TDestList = ReflectionTool.GetPropertyInfosFromCache(typeof(TDestination));
            foreach (var TDest in TDestList)
            {
                //扩展属性的查询
                if (extendRestrictNames != null && extendRestrictNames.Length > 0)
                {
                    // When restrict names are given, only those extend properties are copied; an
                    // empty array means all of them.
                    if (!extendRestrictNames.Contains(TDest.Name))
                    {
                        continue;
                    }
                }

                //用户扩展字段
                var newpreix = CutoutStart(TDest.Name, ePrefix);
                PropertyInfo sourceProperty = ReflectionTool.GetPropertyInfoFromCache(typeof(TSource), prefix + newpreix);

                // Properties with a virtual accessor (such as navigation properties) are skipped,
                // as are names that have no match on source.
                if (sourceProperty == null || sourceProperty.GetAccessors().Any(n => n.IsVirtual))
                {
                    continue;
                }

                var value = TDest.GetValue(extend);

                // Default (null) values are skipped unless isNullSet is true. In that case a null
                // is written to the target as null.
                if (value != default || isNullSet)
                {
                    // Only string-to-string pairs on a writable source property are copied; any
                    // other type pair is silently ignored.
                    if (sourceProperty.CanWrite && sourceProperty.PropertyType == typeof(string) && TDest.PropertyType == typeof(string))
                    {
                        var oldValue = sourceProperty.GetValue(source)?.ToString();

                        var newValue = value?.ToString();


                        // A blank old value is simply overwritten. A null new value (possible only
                        // when isNullSet is true) clears the target instead of being appended.
                        if (newValue != null && !string.IsNullOrWhiteSpace(oldValue))
                        {
                            var infos = oldValue.Split(splitStr)?.ToList();

                            if (infos.Contains(value))
                            {
                                continue;
                            }
                            else
                            {
                                infos.Add(value.ToString());

                                newValue = string.Join(splitStr, infos);
                            }
                        }

                        sourceProperty.SetValue(source, newValue);
                    }
                }
            }
        }



        /// <summary>
        /// Removes prefix from the start of str when str begins with it, and otherwise returns str
        /// unchanged. For example, CutoutStart("E_NAME", "E_") gives "NAME", and an empty prefix
        /// returns str as is.
        /// </summary>
        public static string CutoutStart(string str, string prefix)
        {
            if (string.IsNullOrEmpty(prefix))
            {
                return str;
            }

            if (!str.StartsWith(prefix))
            {
                return str;
            }
            return str.Substring(prefix.Length);
        }

        public static string HttpPost(string url, string postData)
        {
            // Blocks the caller until Flurl returns the response body as a string. The body is
            // sent as JSON in UTF-8.
            return url.WithHeader("Content-Type", "application/json; charset=utf-8").PostStringAsync(postData).ReceiveString().ConfigureAwait(false).GetAwaiter().GetResult();
        }


        /// <summary>
        /// 获取用户数据
        /// </summary>
        /// <returns>用户列表</returns>
        private List<SCM.RoleManage.DTO.DTOQueryUserInfo> GetUsers(string userId)
        {
            // The query is limited to the login user's TTID, so only users of the same tenant are
            // returned, and only active ones ("Y"). The page size of 9999 works as "all rows" for
            // a single user id.
            var user = UserContext.GetLoginUser();
            var sp = new SearchParameters();

            sp.PageInfo.PageSize = 9999;
            sp.QueryModel.Items.Add(new ConditionItem() { Field = "TTID", Method = QueryMethod.Equal, Value = user.TTID });
            sp.QueryModel.Items.Add(new ConditionItem() { Field = "UserID", Method = QueryMethod.Equal, Value = userId });
            sp.QueryModel.Items.Add(new ConditionItem() { Field = "IsActive", Method = QueryMethod.Equal, Value = "Y" });
            return SCMRoleManageClinet.GetInstance().GetUsers(sp);
        }

        //校验待归还信息
        private void CheckWaitDetails(Dictionary<string, decimal> data)
        {
            if (data == null || !data.Any())
            {
                throw new BusinessException(C.R("待归还数据有误,请检查!"));
            }
        }

        //检查货主
        private void CheckSameOwner(List<v_receipt_list> receipts)
        {
            // An empty list has zero distinct owners, so it fails this check as well.
            if (receipts.Select(p => p.OWNER_ID).Distinct().Count() != 1)
            {
                throw new BusinessException(C.R($"借入调拨单号货主不一致,请检查!"));
            }
        }

        /// <summary>
        /// Spreads one total return amount over the receipts in ascending RECEIPT_ID order, giving
        /// each no more than its outstanding R_UDF11 amount. For example, waits R1=30 and R2=50
        /// with a returnQty of 60 give {R1:30, R2:30}. A returnQty of 100 leaves 20 over and
        /// throws.
        /// </summary>
        private Dictionary<string, decimal> CalcCurrentWaitQty(List<v_receipt_list> receipts, decimal returnQty)
        {
            // A non-positive amount or no receipts yields an empty allocation rather than an
            // error.
            if (receipts == null || !receipts.Any() || returnQty <= 0)
            {
                return new Dictionary<string, decimal>();
            }

            var receiptWaitQtys = GetWaitReturnsQty(receipts.OrderBy(o => o.RECEIPT_ID).ToList());
            var surplusQty = returnQty;
            var rr = new Dictionary<string, decimal>();
            foreach (var receiptWaitQty in receiptWaitQtys)
            {
                var waitQty = receiptWaitQty.Value;

                // Receipts already fully returned, or whose R_UDF11 did not parse, are passed
                // over.
                if (waitQty <= 0)
                {
                    continue;
                }

                var rQty = Math.Min(surplusQty, waitQty);

                if (rr.ContainsKey(receiptWaitQty.Key))
                {
                    rr[receiptWaitQty.Key] = CommonMethod.GetDecPlus(rr[receiptWaitQty.Key], rQty);
                }
                else
                {
                    rr.Add(receiptWaitQty.Key, rQty);
                }

                surplusQty = CommonMethod.GetDecReduce(surplusQty, rQty);

                if (surplusQty <= 0)
                {
                    break;
                }
            }

            // Any amount left after all receipts are used means the request is more than the total
            // still owed.
            if (surplusQty > 0)
            {
                throw new BusinessException(C.R($"本次归还总金额{returnQty}比待归还金额多{surplusQty},请检查!"));
            }

            return rr;
        }


        //计算当前归还时可归还金额
        private Dictionary<string, decimal> CalcCurrentWaitQty(List<v_receipt_list> receipts, List<ShippingOrderDetailEditDTO> shippingOrderDetailList)
        {
            if (receipts == null || !receipts.Any())
            {
                return new Dictionary<string, decimal>();
            }

            // Unlike the other overload, this does not sort the receipts; the order comes from the
            // sorted receipt-id lists in rt.
            var receiptWaitQtys = GetWaitReturnsQty(receipts);

            //获取可归还信息
            var rt = _repo.GetByQuery<receipt_detail>(p => receiptWaitQtys.Keys.Contains(p.RECEIPT_ID), true)
                .GroupBy(p => p.SKU_ID).ToDictionary(k => k.Key, v => v.Select(p => p.RECEIPT_ID).Distinct().OrderBy(o => o).ToList());
            // SOD_UDF9 holds each line's return amount as text. Lines of the same SKU are added
            // together before allocation.
            var details = shippingOrderDetailList.GroupBy(p => p.SKU_ID).ToDictionary(k => k.Key, v => v.ToList().Sum(s => CommonMethod.ConverDecimal(s.SOD_UDF9)));

            //按顺序推算可归还qty
            var rr = new Dictionary<string, decimal>();
            foreach (var detail in details)
            {
                // A SKU with no receipt_detail row in any of the given receipts cannot be
                // allocated.
                if (!rt.ContainsKey(detail.Key))
                {
                    throw new BusinessException(C.R($"未归还完成借入调拨单{String.Join(",", receipts.Select(p => p.RECEIPT_ID).Distinct().ToList())}中无此货品{detail.Key},请检查!"));
                }

                var surplusQty = detail.Value;

                var orderRecptIds = rt[detail.Key];
                foreach (var orderRecptId in orderRecptIds)
                {
                    if (!receiptWaitQtys.ContainsKey(orderRecptId))
                    {
                        continue;
                    }

                    var waitQty = receiptWaitQtys[orderRecptId];

                    if (waitQty <= 0)
                    {
                        continue;
                    }

                    var rQty = Math.Min(surplusQty, waitQty);

                    if (rr.ContainsKey(orderRecptId))
                    {
                        rr[orderRecptId] = CommonMethod.GetDecPlus(rr[orderRecptId], rQty);
                    }
                    else
                    {
                        rr.Add(orderRecptId, rQty);
                    }

                    // Deducting here keeps a later SKU from using an amount that an earlier SKU
                    // already took from the same receipt.
                    receiptWaitQtys[orderRecptId] = CommonMethod.GetDecReduce(receiptWaitQtys[orderRecptId], rQty);

                    surplusQty = CommonMethod.GetDecReduce(surplusQty, rQty);

                    if (surplusQty <= 0)
                    {
                        break;
                    }

                }

                if (surplusQty > 0)
                {

                    throw new BusinessException(C.R($"货品{detail.Key}本次归还金额{detail.Value}比待归还金额多{surplusQty},请检查!"));
                }
            }
            return rr;
        }
        /// <summary>
        /// Writes the allocation into SO_UDF18 as "receiptId,amount" pairs joined by ";", for
        /// example "R1,30;R2,20". GetReturnDatas parses this format back.
        /// </summary>
        private void FillWaitQty(ShippingOrderEditDTO shippingorderEditDTO, Dictionary<string, decimal> waitDetails)
        {
            var data = new List<string>();

            foreach (var waitDetail in waitDetails)
            {
                data.Add($"{waitDetail.Key},{waitDetail.Value}");
            }

            shippingorderEditDTO.SO_UDF18 = string.Join(";", data);

        }

        /// <summary>
        /// Deducts each allocated amount from the receipt's R_UDF11 and marks the receipt "已归还"
        /// (returned) once nothing is owed. For example, "50" minus 30 becomes "20", and "50" minus
        /// 50 becomes "0" with the mark set. The changes go through _repo.Update; this method does
        /// not commit them itself.
        /// </summary>
        private void UpdateWaitReturnQty(Dictionary<string, decimal> waitDetails)
        {
            if (waitDetails == null || !waitDetails.Any())
            {
                return;
            }

            var receipts = _repo.GetByQuery<receipt_udf>(p => waitDetails.Keys.Contains(p.RECEIPT_ID), true);

            foreach (var receipt in receipts)
            {
                // A remaining amount that does not parse counts as 0, so that receipt is skipped
                // rather than made negative.
                var r_qty = decimal.TryParse(receipt.R_UDF11, out decimal waitQty) ? decimal.Parse(receipt.R_UDF11) : 0;

                if (r_qty <= 0)
                {
                    continue;
                }

                var surplusQty = CommonMethod.GetDecReduce(r_qty, waitDetails[receipt.RECEIPT_ID]);

                receipt.R_UDF11 = surplusQty.ToString();

                if (surplusQty <= 0)
                {
                    receipt.R_UDF20 = "已归还";
                }

                // Fills the model's common fields before the update.
                AutoFillModelData(receipt);

                _repo.Update(receipt);
            }
        }

        //校验待归还数据信息
        private void CheckWaitReturnQty(Dictionary<string, decimal> waitDetails, Dictionary<string, decimal> waitReturns)
        {
            // Each receipt in the requested allocation must be among the returnable ones, and its
            // amount must not exceed what that receipt still owes.
            foreach (var waitDetail in waitDetails)
            {
                if (!waitReturns.ContainsKey(waitDetail.Key))
                {
                    throw new BusinessException(C.R($"明细借入调拨单号{waitDetail.Key}不存在,请检查!"));
                }

                var qty = waitReturns[waitDetail.Key];

                if (waitDetail.Value > qty)
                {
                    throw new BusinessException(C.R($"明细借入调拨单号{waitDetail.Key},归还金额{waitDetail.Value}大于可归还金额{qty},请检查!"));
                }
            }

        }

        //校验单号是否为空
        private void CheckReceitEmpty(List<ShippingOrderDetailEditDTO> details)
        {
            if (details.Any(p => string.IsNullOrWhiteSpace(p.RECEIPT_ID)))
            {
                throw new BusinessException(C.R($"明细借入调拨单号为空[RECEIPT_ID],请检查!"));
            }
        }

        //获取待归还数量
        private Dictionary<string, decimal> GetWaitReturnsQty(List<v_receipt_list> receipts)
        {
            if (receipts == null || !receipts.Any())
            {
                return new Dictionary<string, decimal>();
            }
            // An unparsable R_UDF11 maps to 0. Two receipts with the same RECEIPT_ID would make
            // ToDictionary throw.
            return receipts.ToDictionary(k => k.RECEIPT_ID, v => decimal.TryParse(v.R_UDF11, out decimal qty) ? decimal.Parse(v.R_UDF11) : 0);
        }

        /// <summary>
        /// Reverse of FillWaitQty. Splits on ";" and then on ",", and adds amounts for repeated
        /// receipt ids. For example, "R1,30;R1,5" gives {R1:35}, and a non-numeric amount counts as
        /// 0.
        /// </summary>
        private Dictionary<string, decimal> GetReturnDatas(string data)
        {
            if (string.IsNullOrEmpty(data))
            {
                return new Dictionary<string, decimal>();
            }

            var rDs = data.Split(';', StringSplitOptions.RemoveEmptyEntries);

            if (rDs == null || !rDs.Any())
            {
                return new Dictionary<string, decimal>();
            }

            var rr = new Dictionary<string, decimal>();

            foreach (var rD in rDs)
            {
                var rInfos = rD.Split(',', StringSplitOptions.RemoveEmptyEntries);

                var qty = decimal.TryParse(rInfos[1], out decimal temp) ? decimal.Parse(rInfos[1]) : 0;

                if (!rr.ContainsKey(rInfos[0]))
                {
                    rr.Add(rInfos[0], qty);
                }
                else
                {
                    rr[rInfos[0]] += qty;
                }
            }

            return rr;
        }

        //校验是否在归还流程中
        private void CheckReturn(shipping_udf udf)
        {
            // A blank SO_UDF17 means the shipping order has no return recorded, so there is
            // nothing to cancel.
            if (udf == default || string.IsNullOrWhiteSpace(udf.SO_UDF17))
            {
                throw new BusinessException(C.R($"出库单{udf?.SHIPPING_ORDER_ID}未做归还,无法取消归还,请检查!"));
            }
        }

        //校验流程类型
        private void CheckOrderTypes(shipping_order order)
        {
            // The order type is compared to "Return2" without regard to case.
            if (order.ORDER_TYPE_SC.ToUpper() != "Return2".ToUpper())
            {
                throw new BusinessException(C.R($"出库单{order.SHIPPING_ORDER_ID}订单类型不支持取消归还,请检查!"));
            }
        }

        //校验订单状态
        private void CheckOrderStatus(shipping_order order)
        {
            // 10 is the open status, the same value that SetDefaultValue assigns to new orders.
            if (order.ORDER_STATUS_SC != 10)
            {
                throw new BusinessException(C.R($"出库单{order.SHIPPING_ORDER_ID}状态不为开放状态,请检查!"));
            }
        }

        /// <summary>
        /// 检查批量保存的出库单
        /// 1.所有订单的OWNER_ID和ORDER_TYPE_SC必须一样
        /// 2.检查货主流程设置
        /// </summary>
        private void CheckBatchSaveShippingOrder()
        {
            // Works on the shared _orders batch. Both distinct lists must hold exactly one value,
            // so the single owner and order type can be passed to the setting check.
            var ownerIds = _orders.Select(n => n.OWNER_ID).Distinct().ToList();
            var orderType = _orders.Select(n => n.ORDER_TYPE_SC).Distinct().ToList();
            if (ownerIds.Count > 1)
            {
                throw new BusinessException("大批次同订单" + C.R("OWNER_ID") + "必须一样");
            }
            if (orderType.Count > 1)
            {
                throw new BusinessException("大批次同订单" + C.R("ORDER_TYPE_SC") + "必须一样");
            }
            CheckOwnerOpSettingNew(ownerIds.First(), orderType.First());
        }

        //检查流程
        private void CheckOwnerOpSettingNew(string ownerId, string orderType)
        {
            // The owner must have a setting for this order type, that setting must have a custom
            // flow, and the flow must be the confirm step (code "170", description "确认"), which is
            // the step AuditOrder later completes.
            var ownerSetting = _repo.Get<owner_op_setting>(x => x.OWNER_ID == ownerId && x.ORDER_TYPE_SC == orderType);
            if (ownerSetting == null)
                throw new BusinessException("该货主没有此订单类型的出库流程设置");
            var ownerUdfSetting = _repo.Get<owner_op_setting_udf>(x => x.OOPS_GUID == ownerSetting.OOPS_GUID);
            if (ownerUdfSetting == null)
                throw new BusinessException("该货主没有自定义流程");
            if (ownerUdfSetting.EXECUTE_STEP_CODE != "170" || ownerUdfSetting.EXECUTE_STEP_DESCR != "确认")
                throw new BusinessException("该货主没有确认节点");
        }

        /// <summary>
        /// 给批量出库单补充skuOwnerId
        /// </summary>
        private void FullSkuOwnerId()
        {
            // Using the first order's owner is valid only because all orders in a batch share one
            // owner, as CheckBatchSaveShippingOrder enforces. If the owner has no SKU owner, the
            // orders are left unchanged.
            string ownerId = _orders.First().OWNER_ID;
            var owner = _repo.GetByID<owner>(ownerId);
            string skuOwnerId = owner?.SKU_OWNER_ID;
            if (!string.IsNullOrEmpty(skuOwnerId))
            {
                _orders.ForEach(n => { n.SKU_OWNER_ID = skuOwnerId; });
            }
        }

        private string BuildAuditMessage()
        {
            // Audit trail text of the user name and the current local time, formatted by the
            // current culture.
            return LoginUser.UserName + "-" + DateTime.Now;
        }

        /// <summary>
        /// Confirms one order. It rejects cancelled orders, orders without a "确认" process at step
        /// 170, and orders whose step is already complete. Then it marks the step complete,
        /// recomputes the order's operation flow, and sets the order status to 170. Only the
        /// objects handed out by relateData are changed; this method saves nothing.
        /// </summary>
        private void AuditOrder(CacheShippingOrderRelatedData relateData, string auditMessage)
        {
            SCM.WMS7.Model.Models.shipping_order order = relateData.GetOrder();

            //检查该订单的状态
            if (order.ORDER_STATUS_SC == CommonStatus.Cancelled)
            {
                throw new BusinessException(C.R(order.SHIPPING_ORDER_ID + "订单已取消！"));
            }

            //检查该订单的审核流程
            SCM.WMS7.Model.Models.shipping_process_list auditprocess = relateData.GetProcess(170);//订单确认的step是170
            if (auditprocess == null || auditprocess.EXECUTE_OPSTEP_DESCR != "确认")
            {
                throw new BusinessException(C.R(order.SHIPPING_ORDER_ID + "该订单没有“确认”流程节点"));
            }

            //检查该流程的状态
            if (auditprocess.PROCESS_STATUS == ProcessStatus.Complete)
            {
                throw new BusinessException(C.R(order.SHIPPING_ORDER_ID + "该订单已执行审核"));
            }


            //是否有审核流水
            shipping_udf udf = relateData.GetUdf();
            // Only the first audit message is kept, and a later audit does not overwrite it.
            if (string.IsNullOrEmpty(udf.SO_UDF22))
            {
                udf.SO_UDF22 = auditMessage;
            }

            //设置审核流程状态
            auditprocess.PROCESS_STATUS = ProcessStatus.Complete;//设置已完成
            auditprocess.EXECUTE_B_DATE = DateTime.Now;
            auditprocess.EXECUTE_E_DATE = DateTime.Now;

            //更新此订单的流程状态
            shipping_process currentProcess = relateData.GetOrderProcess();
            if (currentProcess != null)
            {
                // The flow is recomputed from all of the order's processes after the confirm step
                // is set to complete, so the new state is included.
                currentProcess.ORDER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(order.SHIPPING_ORDER_ID, currentProcess.ORDER_OPERATION_FLOW, relateData.GetAllProcess(), "OT", false);
            }
            //更新订单状态
            order.ORDER_STATUS_SC = 170; //审核后的订单状态

            // The order is mapped after its status is set to 170, so the logged snapshot shows the
            // audited state.
            ShippingOrderEditDTO shippingOrderEdit = WmsAutoMapper.Mapper.Map<SCM.WMS7.Model.Models.shipping_order, ShippingOrderEditDTO>(order);

            // The event log entry is written through ScopedTask.Run with its own work context,
            // apart from the audit's own changes.
            ScopedTask.Run((IWmsWorkContext taskUnity) =>
            {
                MessageTool.SaveEventLog("WMS", C.R("审核后发送钉钉通知"), JsonConvert.JsonSerializer(shippingOrderEdit), LoginUser,
                   UserSsid, null, null, null, null, wh, false, false);
            });
        }

        private void SetDefaultValue()
        {
            // Normalises each order in the batch: a missing source becomes "FromEdi", and the
            // status is always reset to "10" (open) whatever was passed in. Detail lines with a
            // zero or negative ORDER_QTY are dropped, so an order can end up with no lines.
            _orders.ForEach(orderEditDTO =>
            {
                //订单来源,如果没传就默认是FromEdi
                if (orderEditDTO.ORDER_FROM_SC.IsNullOrEmpty())
                {
                    orderEditDTO.ORDER_FROM_SC = "FromEdi";
                }
                orderEditDTO.ORDER_STATUS_SC = "10";

                //如果订单明细中的ORDER_QTY小于等于0则删除
                if (!orderEditDTO.ShippingOrderDetailList.IsEmpty())
                {
                    orderEditDTO.ShippingOrderDetailList.RemoveAll(x => x.ORDER_QTY <= 0);
                }
            });
        }
    }
}
