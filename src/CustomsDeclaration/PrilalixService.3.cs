/*
 * Builds query results and runs checks and updates for shipping orders, receipts and their
 * user-defined fields (UDFs), and sends audit, rejection, shipping and closing notices through a
 * chat-messaging HTTP API. Most methods read through `_repo` and stage their changes there; a
 * method's changes are written only when it calls `_unitofWork.Commit()`. `InitDetailUdf` stores
 * line-level UDFs in the shared `_orderDetailudfs` field, and `UpdateOrderInfo` applies them
 * later, so that call has to come first. `ConfirmAudit` commits each order on its own, and
 * `ManualShipping` does its work while holding a per-order lock.
 */
using FunctionStatusProxyService;
using SCM.WMS7.Service;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using Quantum.FrameWorkCore.Log;
using Newtonsoft.Json;
using Nest;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.CustomsDeclaration.Prilalix;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor.GenerateShippingPickProcess;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Tools;
using SCM.RoleManage.DTO;



namespace SCM.WMS7.Service.CustomsDeclaration
{

    public partial class PrilalixService : BaseService, IPrilalixService
    {
        public List<object> GetReceiptListBySearch(SearchParameters Search)
        {
            // The whole filtered view is loaded into memory; an empty result throws instead of
            // returning an empty list.
            List<v_receipt_list> data = _repo.GetQueryableByQuery<v_receipt_list>(Search).ToList();

            if (data == null || !data.Any())
            {
                throw new Exception("未找到符合条件的数据，请重试！");
            }

            // Distinct receipt IDs keep the detail query's IN list small when the view has several
            // rows per receipt.
            IEnumerable<string> receiptIDs = data.Select(d => d.RECEIPT_ID).Distinct();

            List<receipt_detail> detailList = _repo
                .GetQueryableByQuery<receipt_detail>(d => receiptIDs.Contains(d.RECEIPT_ID), false)
                .ToList();

            List<object> resultData = new List<object>();

            List<SCM.WMS7.DTO.Query.ReceiptQueryDTO> rltList = WmsAutoMapper.Mapper.Map<List<v_receipt_list>, List<SCM.WMS7.DTO.Query.ReceiptQueryDTO>>(data);

            CommonMethod.SetConvertDescription(rltList, _unity);

            // Each row pairs the mapped DTO with the booked SKU count and the number of detail
            // rows for that receipt. For example, a receipt with SKU_COUNT 5 and 3 detail rows
            // gives 预约数量 = 5 and 收货数量 = 3.
            rltList.ForEach(d =>
            {
                var skuCount = detailList.FindAll(r => r.RECEIPT_ID == d.RECEIPT_ID).Count;

                var row = new { Data = d, 预约数量 = d.SKU_COUNT, 收货数量 = skuCount };

                resultData.Add(row);
            });

            return resultData;
        }

        private void CheckPickQty(decimal pickQty, decimal unPickedQty)
        {
            // Equal quantities pass; only picking more than is still unpicked is rejected.
            if (pickQty > unPickedQty)
            {
                throw new BusinessException(C.R(string.Format("拣货数量大于{0}待拣货数量{1},请检查!", pickQty, unPickedQty)));
            }
        }

        /// <summary>
        /// Returns the detail rows of the SKU next to skuId, stepping through the sorted distinct
        /// SKU list in the direction named by nextVal.
        /// </summary>
        private List<PickDetailGroupDTO> ProcessNext(List<PickDetailGroupDTO> detailList, string nextVal, string skuId)
        {
            // A null or empty list is returned as it is, so callers may get null back.
            if (detailList == null || !detailList.Any())
            {
                return detailList;
            }

            var skuIdArr = detailList.Select(n => n.SKU_ID).Distinct().OrderBy(o => o).ToList();

            // Enum.Parse throws if nextVal is not a LocDirection name or value.
            LocDirection direction = (LocDirection)System.Enum.Parse(typeof(LocDirection), nextVal);

            // The SKU list is sorted so that moving forward or back follows ordinal SKU order, not
            // the order of the rows.
            string nextSkuId = CommonMethod.CalcNext(skuIdArr, skuId, direction);

            return detailList.Where(n => n.SKU_ID == nextSkuId).ToList();
        }


        public void CheckQtyEqual(decimal shippingQty, decimal pickedQty)
        {
            // Exact decimal comparison, so 10 and 10.00 are equal but 9.999 and 10 are not.
            if (shippingQty != pickedQty)
            {
                throw new BusinessException(C.R(string.Format("发货量{0}不等于待发货量{1},请检查!", shippingQty, pickedQty)));
            }
        }

        public void InitDetailUdf(List<OrderDetailUdfDTO> orderDetailudfs)
        {
            // Replaces any earlier list. The field stays on this instance and is read by
            // ProcessDetailUdfSetting during the next UpdateOrderInfo.
            _orderDetailudfs = orderDetailudfs;
        }

        ///// <summary>
        ///// 处理订单明细自定义
        ///// </summary>
        ///// <param name="orderId"></param>
        private void ProcessDetailUdfSetting(string orderId)
        {
            // Does nothing when InitDetailUdf was never called or was given an empty list.
            if (_orderDetailudfs != null && _orderDetailudfs.Any())
            {
                // lineId is cast to decimal so it can be compared with LINE_ID in the query and in
                // the lookup below.
                var lineIds = _orderDetailudfs.Select(n => (decimal)n.lineId).Distinct().ToList();

                var orderDetail = _repo
                    .GetByQuery<shipping_detail_udf>(n => n.SHIPPING_ORDER_ID == orderId && lineIds.Contains(n.LINE_ID))
                    .ToList();

                foreach (var item in _orderDetailudfs)
                {
                    var sourceModel = orderDetail.FirstOrDefault(n => n.LINE_ID == (decimal)item.lineId);
                    // A line ID that has no stored UDF row for this order is skipped; no row is
                    // created for it.
                    if (sourceModel != null)
                    {
                        // Copies the DTO's UDF values onto the entity, using the "SOD_" prefix for
                        // detail-level UDF columns.
                        sourceModel.Extend(item.Udf, "SOD_");
                    }
                }
            }
        }

        /// <summary>
        /// 更新订单信息
        /// </summary>
        /// <param name="orderId"></param>
        /// <param name="orderType"></param>
        /// <param name="orderSource"></param>
        /// <param name="udf"></param>
        public void UpdateOrderInfo(string orderId, string orderType, string orderSource, UDFSettingDTO udf)
        {
            //订单类型和订单来源不为空，就修改
            if (!string.IsNullOrWhiteSpace(orderType) || !string.IsNullOrWhiteSpace(orderSource))
            {
                // The order is loaded only when at least one of the two values is given. A blank
                // argument keeps the stored value, so passing only orderType leaves the source
                // unchanged.
                var shippingOrderSource = _repo.GetByID<shipping_order>(orderId);

                shippingOrderSource.ORDER_TYPE_SC = string.IsNullOrWhiteSpace(orderType) ? shippingOrderSource.ORDER_TYPE_SC : orderType;
                shippingOrderSource.SHIPPING_ORDER_SOURCE_SC = string.IsNullOrWhiteSpace(orderSource) ? shippingOrderSource.SHIPPING_ORDER_SOURCE_SC : orderSource;

                AutoFillModelData(shippingOrderSource);

                _repo.Update<shipping_order>(shippingOrderSource);

            }


            // UDF values are merged onto the existing shipping_udf row using the "SO_" prefix.
            if (udf != null)
            {
                #region 自动映射update

                var udfDatas = _repo.Get<shipping_udf>(p => p.SHIPPING_ORDER_ID == orderId, false);
                udfDatas.Extend(udf, "SO_");

                AutoFillModelData(udfDatas);

                _repo.Update<shipping_udf>(udfDatas);
                #endregion
            }

            // Line-level UDFs run last so that the single Commit below writes the header, the
            // order UDF and the line UDF changes together.
            ProcessDetailUdfSetting(orderId);

            _unitofWork.Commit();
        }

        /// <summary>
        /// 获取部门信息
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, string> GetDepts(string userId)
        {
            //获取用户信息
            var searchUsers = CommonMethod.BuildSearchParameters(new ConditionItem()
            {
                Field = "UserID",
                Method = QueryMethod.EqualTo,
                Value = userId
            });

            // The user is looked up by ID. A missing user, or a blank USERINFO_UDF2, gives an
            // empty dictionary instead of an error.
            var users = SCMRoleManageClinet.GetInstance().GetUsers(searchUsers);
            if (users == null || !users.Any())
            {
                return new Dictionary<string, string>();
            }

            var udf2 = users.First().USERINFO_UDF2;
            if (string.IsNullOrWhiteSpace(udf2))
            {
                return new Dictionary<string, string>();
            }

            // The user's USERINFO_UDF2 value is matched against DEPARTMENT_UDF1 to find the
            // departments tied to that user.
            var searchDepts = CommonMethod.BuildSearchParameters(new ConditionItem()
            {
                Field = "DEPARTMENT_UDF1",
                Method = QueryMethod.EqualTo,
                Value = udf2
            });
            // A large page size brings back every match in one call instead of only the first
            // page.
            searchDepts.PageInfo.PageSize = 9999;

            var depts = SCMConfigrationClinet.GetInstance().GetDepartmentByQuery(searchDepts);

            if (depts == null || !depts.Any())
            {
                return new Dictionary<string, string>();
            }

            // Keyed by DEPARTMENT_ID; ToDictionary throws if the query returns the same ID twice.
            return depts.ToDictionary(k => k.DEPARTMENT_ID, v => v.DEPARTMENT_NAME);
        }

        public List<string> GetDepartment()
        {
            // Orders whose process list has step 170 with PROCESS_STATUS 10 are the ones counted
            // as waiting at the confirm node.
            List<string> orderList = _repo
                .GetByQuery<shipping_process_list>(x => x.EXECUTE_OPSTEP_SC == 170 && x.PROCESS_STATUS == 10, true, false)
                .Select(x => x.ORDER_ID).Distinct().ToList();

            // Distinct runs on the full SO_UDF7 values, so two values with different prefixes and
            // the same suffix each add an entry below.
            List<string> udf7List = _repo
              .GetByQuery<shipping_udf>(x => orderList.Contains(x.SHIPPING_ORDER_ID), true, false)
              .Select(x => x.SO_UDF7).Distinct().ToList();

            List<string> department = new List<string>();
            foreach (var item in udf7List)
            {
                if (!string.IsNullOrEmpty(item))
                {
                    // Keeps the text after the first '-'. For example, "A01-Sales" becomes
                    // "Sales"; a value with no '-' gives IndexOf -1, so Remove(0, 0) keeps the
                    // whole string.
                    string EmployeeName = item.Remove(0, item.IndexOf("-") + 1);
                    department.Add(EmployeeName);
                }
            }
            return department;


        }

        public void CheckOwnerOpSetting(string OwnerId, string ORDER_TYPE_DESCR)
        {
            // Looks up settings by owner and order-type description; when there are several, only
            // the first one's UDF is checked.
            List<owner_op_setting> ownerSetting = _repo.GetByQuery<owner_op_setting>(x => x.OWNER_ID == OwnerId && x.ORDER_TYPE_DESCR == ORDER_TYPE_DESCR, true, false);
            if (ownerSetting.Count == 0)
            {
                throw new BusinessException("该货主没有此订单类型的出库流程设置");
            }
            else
            {
                owner_op_setting_udf ownerUdf = _repo.GetByQuery<owner_op_setting_udf>(x => x.OOPS_GUID == ownerSetting.First().OOPS_GUID, true, false).FirstOrDefault();
                if (ownerUdf == null)
                {
                    throw new BusinessException("该货主没有自定义流程");
                }
                else
                {
                    // The custom step must be code "170" with description "确认"; any other step
                    // counts as having no confirm node.
                    if (ownerUdf.EXECUTE_STEP_CODE != "170" || ownerUdf.EXECUTE_STEP_DESCR != "确认")
                    {
                        throw new BusinessException("该货主没有确认节点");
                    }
                }
            }
        }

        /// <summary>
        /// 确认/驳回界面
        /// </summary>
        /// <param name="ids"></param>
        /// <exception cref="BusinessException"></exception>
        public void ConfirmRefuseView(string ids)
        {
            // The IDs are split on commas. IDs with no match in v_shipping_list are skipped
            // without an error.
            List<string> shippingOrderIds = ids.Split(',').ToList();
            List<v_shipping_list> vShippingList = _repo.GetByQuery<v_shipping_list>(s => shippingOrderIds.Contains(s.SHIPPING_ORDER_ID), true, false);
            foreach (var vitem in vShippingList)
            {
                List<shipping_process_list> processList = _repo.GetByQuery<shipping_process_list>(x => x.ORDER_ID == vitem.SHIPPING_ORDER_ID, true, false);
                // Each order must have a step-170 entry in its process list before it can be
                // confirmed or rejected.
                if (!processList.Where(x => x.EXECUTE_OPSTEP_SC == 170).ToList().Any())
                {
                    throw new BusinessException(C.R(vitem.SHIPPING_ORDER_ID + "该订单没有“确认”流程节点"));
                }

                // The latest entry by EXECUTE_E_DATE decides whether the order was already
                // audited: a completed "确认" step plus a non-null SO_UDF22 blocks the action.
                shipping_process_list newProcess = processList.OrderByDescending(r => r.EXECUTE_E_DATE).FirstOrDefault();
                if (newProcess.PROCESS_STATUS == ProcessStatus.Complete && newProcess.EXECUTE_OPSTEP_SC == 170 && newProcess.EXECUTE_OPSTEP_DESCR == C.R("确认") && vitem.SO_UDF22 != null)
                {
                    throw new BusinessException(C.R(vitem.SHIPPING_ORDER_ID + "该订单已执行审核"));
                }
            }
        }

        public void UpdateOrderUdf(string orderId, UDFSettingDTO udf)
        {
            // A null UDF returns early, without loading or committing anything.
            if (udf == null)
            {
                return;
            }
            shipping_udf udfDatas = _repo.Get<shipping_udf>(p => p.SHIPPING_ORDER_ID == orderId, false);
            // Merges the DTO onto the stored row through Join with the "SO_" prefix, then fills
            // the audit fields and commits straight away.
            Join(udfDatas, udf, "SO_");
            AutoFillModelData(udfDatas);
            _repo.Update<shipping_udf>(udfDatas);

            _unitofWork.Commit();
        }

        /// <summary>
        /// Sends a GET to the messaging API's token endpoint with a 5-second read/write timeout,
        /// reads the body as UTF-8 and returns its access_token field.
        /// </summary>
        private string GetAccessToken()
        {
            //获取ACCESS_TOKEN
            HttpWebRequest getPostUrl = (HttpWebRequest)WebRequest.Create("https://oapi.dingtalk.com/gettoken?appkey=YOUR_APP_KEY&appsecret=YOUR_APP_SECRET");

            getPostUrl.Method = "GET";
            getPostUrl.ReadWriteTimeout = 5000;
            Encoding encoding_1 = Encoding.UTF8;
            AccessTokenDto accessTokenDto = Quantum.FrameWorkCore.JsonEx.JsonConvert.DeserializeObject<AccessTokenDto>(new System.IO.StreamReader(((HttpWebResponse)getPostUrl.GetResponse()).GetResponseStream(), encoding_1).ReadToEnd());
            return accessTokenDto.access_token;
        }
        /// <summary>
        /// 发送通知
        /// </summary>
        /// <param name="shippingOrderId"></param>
        public void AuditSendDingTalk(string shippingOrderId)
        {
            // A new token is fetched for every notice; nothing is cached between calls.
            string accessToken = GetAccessToken();
            //企业会话消息发送
            string messageUrl = "https://oapi.dingtalk.com/topapi/message/mass/send?access_token=" + accessToken;

            //订单信息
            shipping_order shippingOrder = _repo.GetByID<shipping_order>(shippingOrderId);
            string orderGroup = shippingOrder.ORDER_GROUP;
            //相关人员UDF
            shipping_udf shippingOrderUdf = _repo.GetByID<shipping_udf>(shippingOrderId);
            // SO_UDF22 is parsed as "approver-date…". The approver is the text before the first
            // '-', and the date is the 10 characters after it. For example, "NAME-YYYY-MM-DD
            // hh:mm" gives "NAME" and "YYYY-MM-DD". Substring throws if fewer than 10 characters
            // follow the dash.
            string UserSetUdf = shippingOrderUdf.SO_UDF22;
            //出库单号
            string shippingOrderNo = string.IsNullOrWhiteSpace(shippingOrder.EXTERNAL_ORDER_ID2) ? shippingOrder.SHIPPING_ORDER_ID : shippingOrder.EXTERNAL_ORDER_ID2;
            //审核时间
            string auditTime = UserSetUdf.Substring(UserSetUdf.IndexOf("-") + 1, 10);
            //审核人
            string auditMan = UserSetUdf.Split("-")[0];
            //所属用户UserId
            string belongTo = shippingOrderUdf.SO_UDF6.Split("-")[0];
            #region 发送内容模板
            StringBuilder WarehouseBuilder = new StringBuilder("您好，您申请的单据已被审核，请关注！");//创建备注
            WarehouseBuilder.Append("\n审核日期：" + auditTime);
            WarehouseBuilder.Append("\n单据号：" + shippingOrderNo);
            WarehouseBuilder.Append("\n审批人：" + auditMan);
            string sendContent = WarehouseBuilder.ToString();
            #endregion

            string postData = JsonConvert.SerializeObject(new SendMsgDto()
            {
                is_to_all = false,
                unionid = "YOUR_UNION_ID",
                is_preview = true,
                text_content = sendContent,
                msg_type = "text",
                uuid = "48566508-3eeeee1u2222f35",
                userid_list = belongTo
            });
            // Only the masked URL is logged, so the access token never appears in the log.
            LogEx.LogInfo("https://oapi.dingtalk.com/topapi/message/mass/send?access_token=***");
            LogEx.LogInfo(postData);
            SendResponseDto sendResponse = Quantum.FrameWorkCore.JsonEx.JsonConvert.DeserializeObject<SendResponseDto>(HttpPost(messageUrl, postData));
            // A nonzero errcode is only logged, not thrown, so a failed notice never aborts the
            // caller.
            if(sendResponse.errcode != "0")
            {
                LogEx.LogInfo("发送钉钉通知异常：" + sendResponse.errmsg);
            }
            else
            {
                LogEx.LogInfo(sendResponse.errmsg);
            }
        }

        /// <summary>
        /// 驳回发送钉钉通知
        /// </summary>
        /// <param name="shippingOrderId"></param>
        public void RefuseSendDingTalk(string shippingOrderId)
        {
            string accessToken = GetAccessToken();
            //企业会话消息发送
            string messageUrl = "https://oapi.dingtalk.com/topapi/message/mass/send?access_token=" + accessToken;

            //订单信息
            shipping_order shippingOrder = _repo.GetByID<shipping_order>(shippingOrderId);
            string orderGroup = shippingOrder.ORDER_GROUP;
            //相关人员UDF
            shipping_udf shippingOrderUdf = _repo.GetByID<shipping_udf>(shippingOrderId);
            // SO_UDF23 is parsed as "reason-rejecter-date…", so neither the reason nor the
            // rejecter may contain '-'.
            string UserSetUdf = shippingOrderUdf.SO_UDF23;
            //出库单号
            string shippingOrderNo = string.IsNullOrWhiteSpace(shippingOrder.EXTERNAL_ORDER_ID2) ? shippingOrder.SHIPPING_ORDER_ID : shippingOrder.EXTERNAL_ORDER_ID2;
            //审核时间
            string time = UserSetUdf.Substring(UserSetUdf.IndexOf("-") + 1);
            // time starts after the first '-', so this takes the 10 characters after the second
            // '-'. For example, "R-P-YYYY-MM-DD" gives "YYYY-MM-DD".
            string auditTime = time.Substring(time.IndexOf("-") + 1, 10);
            //被驳回原因
            string rejectReason = UserSetUdf.Split("-")[0];
            //被驳回人
            string rejectMan = UserSetUdf.Split("-")[1];
            //所属用户UserId
            string belongTo = shippingOrderUdf.SO_UDF6.Split("-")[0];
            #region 发送内容模板
            StringBuilder WarehouseBuilder = new StringBuilder("您好，您申请的单据已被驳回，请关注！");//创建备注
            WarehouseBuilder.Append("\n驳回日期：" + auditTime);
            WarehouseBuilder.Append("\n单据号：" + shippingOrderNo);
            WarehouseBuilder.Append("\n驳回原因：" + rejectReason);
            WarehouseBuilder.Append("\n驳回人：" + rejectMan);
            string sendContent = WarehouseBuilder.ToString();
            #endregion

            string postData = JsonConvert.SerializeObject(new SendMsgDto()
            {
                is_to_all = false,
                unionid = "YOUR_UNION_ID",
                is_preview = true,
                text_content = sendContent,
                msg_type = "text",
                uuid = "48566508-3eeeee1u2222f35",
                userid_list = belongTo
            });
            LogEx.LogInfo("https://oapi.dingtalk.com/topapi/message/mass/send?access_token=***");
            LogEx.LogInfo(postData);
            SendResponseDto sendResponse = Quantum.FrameWorkCore.JsonEx.JsonConvert.DeserializeObject<SendResponseDto>(HttpPost(messageUrl, postData));
            // As with the audit notice, a failed send is only logged.
            if (sendResponse.errcode != "0")
            {
                LogEx.LogInfo("发送钉钉通知异常：" + sendResponse.errmsg);
            }
            else
            {
                LogEx.LogInfo(sendResponse.errmsg);
            }
        }
        /// <summary>
        /// 发送出库通知
        /// </summary>
        /// <param name="shippingOrderId"></param>
        public void ShippingSendDingTalk(string shippingOrderId)
        {
            // Shares the notice builder with the close notice; only the status phrase passed in
            // differs.
            ShippingCloseOrShipmentsNotice(shippingOrderId, "已被出库");
        }

        /// <summary>
        /// 发送结转通知
        /// </summary>
        /// <param name="shippingOrderId"></param>
        public void ShippingCloseSendDingTalk(string shippingOrderId)
        {
            // Same path as the shipping notice, with the closed phrase instead.
            ShippingCloseOrShipmentsNotice(shippingOrderId, "已被关闭");
        }


        /// <summary>
        /// 价税合计
        /// </summary>
        /// <param name="history"></param>
        /// <returns></returns>
        private decimal GetPrice(shipping_detail_history history)
        {
            // The price comes from LOT_ATTR07, and LOT_ATTR02 is the fallback. TryParse sets price
            // to zero when it fails, so LOT_ATTR07 "abc" with LOT_ATTR02 "8.5" gives 8.5.
            var price = decimal.Zero;

            if (!StringHelper.IsEmpty(history.LOT_ATTR07))
            {
                decimal.TryParse(history.LOT_ATTR07, out price);
            }

            // The fallback also runs when LOT_ATTR07 parses to exactly zero.
            if (price == decimal.Zero && !StringHelper.IsEmpty(history.LOT_ATTR02))
            {
                decimal.TryParse(history.LOT_ATTR02, out price);
            }

            return price;

        }

        /// <summary>
        /// 报关计算结果 价税合计
        /// 数量 * 价税合计
        /// 去除小数点后两位以后的数字
        /// </summary>
        /// <param name="qty">数量</param>
        /// <param name="price">价税合计</param>
        /// <returns></returns>
        private string GetAmount(decimal qty, decimal price)
        {
            var amount = qty * price;

            // The custom format "#.##" rounds to at most two decimals and drops trailing zeros.
            // For example, 3 × 1.235 = 3.705 gives "3.71" and 2 × 6.25 = 12.50 gives "12.5".
            return amount.ToString("#.##");
        }

        /// <summary>
        /// 查询确认节点的订单
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<ShippingOrderQueryDTO> GetShippingOrderFilterSureNode(SearchParameters searchParameters)
        {
            // The full order query runs first; the department filter and the confirm-node filter
            // are then applied in memory.
            var result = _unity.Resolve<IShippingOrderService>().GetShippingOrderByQuery(searchParameters);

            //按SO_UDF7筛选相关部门的订单
            var department = searchParameters.QueryModel.Items.Find(x => x.Field == "SO_UDF7").Value.ToString();
            // Matched by suffix, in line with GetDepartment, which returns the text after the
            // first '-' in SO_UDF7.
            var orderSystemResult = result.FindAll(d => d.SO_UDF7.EndsWith(department));
            if (orderSystemResult == null || !orderSystemResult.Any())
            {
                return new List<ShippingOrderQueryDTO>();
            }
            var model = WmsAutoMapper.Mapper.Map<List<v_shipping_list>, List<ShippingOrderQueryDTO>>(orderSystemResult);
            //筛选出确认节点的数据
            var sureNodeList = _repo
                .GetByQuery<shipping_process_list>(x => x.EXECUTE_OPSTEP_SC == 170 && x.PROCESS_STATUS == 10);
            // Keeps only orders that have an open (status 10) step-170 process entry. Every such
            // process row is loaded once, and each order is then checked against that list.
            model.RemoveAll(x => sureNodeList.FindAll(d => d.ORDER_ID == x.SHIPPING_ORDER_ID).Count == 0);

            var orderIds = model.Select(p => p.SHIPPING_ORDER_ID).ToList();
            var detailQuery = _repo.GetQueryableByQuery<shipping_order_detail>(p => orderIds.Contains(p.SHIPPING_ORDER_ID), false);
            // Only the order and line IDs are projected; grouping happens in memory to count
            // detail lines per order.
            var detailGroup = detailQuery.Select(s => new
            {
                s.SHIPPING_ORDER_ID,
                s.LINE_ID
            }).ToList().GroupBy(g => g.SHIPPING_ORDER_ID).ToDictionary(k => k.Key, v => v.Count());
            foreach (var query in model)
            {
                // Orders with no detail rows keep their mapped LINE_COUNT.
                if (detailGroup.ContainsKey(query.SHIPPING_ORDER_ID))
                {
                    query.LINE_COUNT = detailGroup[query.SHIPPING_ORDER_ID];
                }
            }
            return model.OrderByDescending(x => x.CREATED_DATE).ToList();
        }

        /// <summary>
        /// 批量取消出库单
        /// </summary>
        /// <param name="orderId">出库单Id列表</param>
        /// <param name="wh">仓库中间件</param>
        /// <returns></returns>
        public string CancelShippingOrder(string orderId, WHConfigQueryDTO wh)
        {
            // The service is resolved from the container for warehouse wh, which is passed by ref
            // and so may be replaced by that call.
            var serivice = UnityTool.GetUnityContainer(ref wh).Resolve<OutboundInfoService>();
            // Empty entries are dropped, so "A,,B," cancels A and B. Each ID is wrapped in its own
            // object[] as the status-update call expects.
            var orderIdArr = orderId.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            var orderIdList = orderIdArr.ToList().Select(s => new object[] { s }).ToList();
            return serivice.ShippingOrderStatusUpdate(orderIdList, CommonStatus.Cancelled, wh);
    }

        public void ConfirmAudit(string ids)
        {
            // Only a null ids string reaches the "no data" error; an empty string splits into one
            // empty ID.
            var orderIds = ids?.Split(',')?.ToList();
            if (orderIds == null || !orderIds.Any())
                throw new BusinessException("no data");

            // The cache is filled for all orders in one pass and the audit message is built once,
            // so the loop below only registers each order before auditing it.
            var cache = _unity.Resolve<CacheShippingOrderRelatedData>();
            cache.Fill(orderIds, new List<shipping_order>(), new List<shipping_process>(), new List<shipping_process_list>(), null, null, null, new List<shipping_udf>());
            var msg = BuildAuditMessage();
            var failures = new List<string>();
            foreach (var id in orderIds)
            {
                try
                {
                    // Each order is registered, audited and committed on its own, so an earlier
                    // success stays committed when a later order fails.
                    cache.Register(id);
                    AuditOrder(cache, msg);
                    _unitofWork.Commit();
                }
                catch (Exception exception)
                {
                    // Reset drops the failed order's pending changes so they are not committed
                    // with the next order. The loop then moves on after logging the stack trace,
                    // and the failed orders are reported once the loop ends.
                    _unitofWork.Reset();
                    Quantum.FrameWorkCore.Log.LogEx.LogError(exception.StackTrace);
                    failures.Add($"{id}:{exception.Message}");
                }
            }
            // All collected failures are reported together as "id:message" pairs joined by ';'.
            if (failures.Any())
                throw new BusinessException(string.Join(";", failures));
        }

        public void ManualShipping(string orderId, string skuId, List<string> pickIds, decimal shippingQty)
        {
            var pos = new
            {
                pickIds = pickIds,
                orderId = orderId
            };
            // The lock is keyed by operation name, order and SKU and does not wait, so a second
            // concurrent shipment of the same order and SKU fails instead of queueing. The using
            // block releases it.
            using (var lock2OutboundService =
                QuantumLockManagerProxy.GetQuantumLockManager("ManualShipping", pos.orderId, null,
                    QuantumLockManagerProxy.LockCondition.NoWait, skuId))
            {
                // The warehouse ID has to be set before Lock is called.
                lock2OutboundService.SetWhId(CommonMethod.GetWhGid(_unity));
                lock2OutboundService.Lock();
                // Only pick rows of this order with a positive picked quantity count; pick IDs
                // that don't match add nothing to the sum.
                var details = _repo.GetByQuery<shipping_pick_detail>(
                        p => pos.pickIds.Contains(p.PICK_ID) && p.SHIPPING_ORDER_ID == pos.orderId &&
                             p.PICKED_QTY > 0, true, false);
                details.CheckExists(Tips.BIZINVALID);
                // The requested quantity must equal the total already picked exactly; partial
                // shipping of these picks is rejected.
                CheckQtyEqual(shippingQty, details.Sum(p => p.PICKED_QTY.Value));
                var shippingAppService = _unity.Resolve<ShippingAppService>();
                var generateShippingPickDataProcess = _unity.Resolve<DefaultShippingGenerateDataProcess>();
                var queryModel = new QueryModel
                {
                    Items =
                    {
                        new ConditionItem
                        {
                            // The same pick IDs are passed on as an IN condition, so the generated
                            // shipping data covers exactly the rows checked above.
                            Field = "PICK_ID",
                            Method = QueryMethod.In,
                            Value = pos.pickIds.ToArray()
                        }
                    }
                };
                // The generate process must be initialised and attached to the app service before
                // ManualShipping runs, because the app service uses it to build the shipping data.
                generateShippingPickDataProcess.Init(pos.orderId, skuId, shippingQty, queryModel);
                shippingAppService.SetGenerateProcess(generateShippingPickDataProcess);
                shippingAppService.ManualShipping(pos.orderId, skuId, null);
            }
        }
    }
}
