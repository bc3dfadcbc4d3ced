/*
 * Builds DingTalk text notices about warehouse documents and sends them: shipping orders closed or
 * shipped, receipts received or closed, and cancelled shipping or receipt orders. Each path gets a
 * fresh access token from GetAccessToken and reads header and detail rows through _repo. It then
 * builds a Chinese message in a StringBuilder, serializes a SendMsgDto with Newtonsoft.Json, posts
 * it through HttpPost and logs the errcode/errmsg reply. The recipient is the text before the
 * first "-" in a user-defined field (SO_UDF6, RD_UDF1 or R_UDF1), and the text after it, where
 * used, is the person's name.
 */
using Autofac.Core;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO.CustomsDeclaration.Prilalix;
using SCM.WMS7.Model.Models;
using System;
using System.Linq;
using System.Text;
using System.Text.Json;
namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 供应链服务
    /// </summary>
    public partial class PrilalixService: BaseService, IService.IPrilalixService
    {
        /// <summary>
        /// Sends one notice for a shipping order, with one detail line per grouped SKU.
        /// operationType is inserted into the greeting, so the same body serves both close and
        /// shipment notices.
        /// </summary>
        private void ShippingCloseOrShipmentsNotice(string shippingOrderId, string operationType)
        {
            // The token is fetched on every call and sent as the access_token query parameter of
            // the DingTalk mass-send endpoint.
            string token = GetAccessToken();
            string result = $"https://oapi.dingtalk.com/topapi/message/mass/send?access_token={token}";
            //根据出库单查询主单用于拼接主单自定义6（申请人）
            var so = _repo.GetByID<shipping_order>(shippingOrderId);
            var orderGroup = so.ORDER_GROUP;
            var actualShipDate = so.ACTUAL_SHIP_DATE;
            var orderDate = so.ORDER_DATE;
            var externalOrderId = so.EXTERNAL_ORDER_ID2;
            var udf = _repo.GetByID<shipping_udf>(shippingOrderId);
            // SO_UDF6 holds "code-name", so "E001-Name" gives "E001". A null SO_UDF6 yields a null
            // recipient, because Split always returns at least one element.
            string userCode = udf.SO_UDF6?.Split("-")?[0];
            // The counter starts at 1 and is advanced inside the Select below, so each group's
            // Line_ID is fixed when ToList runs.
            int lineId = 1;
            StringBuilder info = new StringBuilder($"您好，您申请的单据{operationType}，请关注！");
            info.Append($"\n订单分组：{orderGroup}");
            info.Append($"\n出库日期：{actualShipDate.ToString()}");
            info.Append($"\n申请日期：{orderDate.ToString()}");
            info.Append($"\n出库单号：{externalOrderId}");
            info.Append($"\nWMS单号：{shippingOrderId}");
            info.Append($"\n批次信息：{udf.SO_UDF9}");
            info.Append($"\n信息：");
            //根据出库单Id查询出库单明细
            var res = _repo.GetByQuery<shipping_detail_history>(x => x.SHIPPING_ORDER_ID == shippingOrderId);
            string ownerId = so.SKU_OWNER_ID;
            // Vaccine orders group without SHIPPED_BY and credit udf.SO_UDF5 as the
            // shipper/applicant. Other groups add SHIPPED_BY to the key, which gives one line per
            // shipper and SKU.
            if (orderGroup == "疫苗领用出库")
            {               
                // AMOUNT is the summed shipped quantity times the first row's LOT_ATTR02 as a
                // decimal, formatted "#.##". For example, 3 × 12.5 gives "37.5", and a zero result
                // prints as an empty string because "#" drops zeros.
                foreach (var g in res.GroupBy(x => new { x.OWNER_ID, x.SKU_ID, x.SKU_NAME }).Select(x => new
                {
                    Line_ID = lineId++,
                    x.Key.OWNER_ID,
                    x.Key.SKU_ID,
                    x.Key.SKU_NAME,
                    SHIPPED_QTY = x.Sum(d => d.SHIPPED_QTY),
                    UOM_ID = x.FirstOrDefault().UOM_ID,
                    AMOUNT = Convert.ToDecimal(x.Sum(d => d.SHIPPED_QTY) * Convert.ToDecimal(x.FirstOrDefault().LOT_ATTR02)).ToString("#.##")
                }).ToList())
                {
                    //计算订单量合返回实体带出来库单订单量用,查询详细表
                    var orderQty = _repo.GetQueryableByQuery<shipping_order_detail>(x => x.SHIPPING_ORDER_ID == shippingOrderId && x.SKU_ID == g.SKU_ID).Sum(x => x.ORDER_QTY);
                    // The SKU is looked up with the order's SKU_OWNER_ID, not the group's
                    // OWNER_ID. If no SKU is found, the spec stays empty.
                    var sku = _repo.GetByID<Model.Models.sku>(ownerId, g.SKU_ID);
                    string spec = string.Empty;
                    if (sku != null)
                    {
                        spec = $"{sku.SKU_STYLE}-{sku.SKU_SPEC}";
                    }                    
                    string tip = $"{lineId}、名称：{g.SKU_ID}-{g.SKU_NAME}  规格：{spec}  订单量：{orderQty}  发货量：{g.SHIPPED_QTY}-{g.UOM_ID}  参考金额：{g.AMOUNT}  发货人/申请人：{udf.SO_UDF5}";
                    info.Append($"\n{tip}");
                }
            }
            else
            {
                // Adding SHIPPED_BY to the key splits one SKU into separate lines when different
                // users shipped it.
                foreach (var g in res.GroupBy(x => new { x.OWNER_ID, x.SKU_ID, x.SKU_NAME, x.SHIPPED_BY }).Select(x => new
                {
                    Line_ID = lineId++,
                    x.Key.OWNER_ID,
                    x.Key.SKU_ID,
                    x.Key.SKU_NAME,
                    x.Key.SHIPPED_BY,
                    SHIPPED_QTY = x.Sum(d => d.SHIPPED_QTY),
                    UOM_ID = x.FirstOrDefault().UOM_ID,
                    AMOUNT = Convert.ToDecimal(x.Sum(d => d.SHIPPED_QTY) * Convert.ToDecimal(x.FirstOrDefault().LOT_ATTR02)).ToString("#.##")
                }).ToList())
                {
                    //计算订单量合返回实体带出来库单订单量用,查询详细表
                    var orderQty = _repo.GetQueryableByQuery<shipping_order_detail>(x => x.SHIPPING_ORDER_ID == shippingOrderId && x.SKU_ID == g.SKU_ID).Sum(x => x.ORDER_QTY);
                    LogEx.LogInfo($"订单分组后的OWNER_ID为{g.OWNER_ID}，SKU_ID为{g.SKU_ID}");
                    var sku = _repo.GetByID<Model.Models.sku>(ownerId, g.SKU_ID);
                    string spec = string.Empty;
                    if (sku != null)
                    {
                        spec = $"{sku.SKU_STYLE}-{sku.SKU_SPEC}";
                    }
                    // The display name comes from the first user that GetUsers returns for the
                    // SHIPPED_BY code.
                    var shippedQtyOperateUserName = GetUsers(g.SHIPPED_BY).FirstOrDefault().UserName;
                    // g.Line_ID is the counter value captured when each group was projected, so
                    // lines read 1, 2, 3 in group order.
                    string tip = $"{g.Line_ID}、名称：{g.SKU_ID}-{g.SKU_NAME}  规格：{spec}  订单量：{orderQty}  发货量：{g.SHIPPED_QTY}-{g.UOM_ID}  参考金额：{g.AMOUNT}  发货人/申请人：{g.SHIPPED_BY}-{shippedQtyOperateUserName}";
                    info.Append($"\n{tip}");
                }
            }
            var text = info.ToString();
            // The message is a text message to the single userCode in userid_list with is_to_all
            // false. The uuid is a fixed literal shared by every send in this class.
            var drtoj = Newtonsoft.Json.JsonConvert.SerializeObject(new SendMsgDto { is_to_all = false, unionid = "UNIONID_PLACEHOLDER", is_preview = true, text_content = text, msg_type = "text", uuid = "48566508-3eeeee1u2222f35", userid_list = userCode });
            // Only the part before '?' is logged, which keeps the access token out of the log.
            LogEx.LogInfo(result.Split('?')[0]);
            LogEx.LogInfo(drtoj);
            // errcode is compared as the string "0". Any other value logs errmsg and ends the
            // call, and success also logs errmsg.
            SendResponseDto res1 = JsonConvert.DeserializeObject<SendResponseDto>(HttpPost(result, drtoj));
            if (res1.errcode != "0")
            {
                LogEx.LogInfo($"发送钉钉通知异常：{res1.errmsg}");
                return;
            }
            LogEx.LogInfo(res1.errmsg);
        }

        /// <summary>
        /// Public entry for the received notice. It passes the status text that appears in the
        /// greeting.
        /// </summary>
        public void ReceivingSendDingTalk(string receiptId)
        {
            ReceiptCancelOrCloseNotice(receiptId, "已入库");
        }

        /// <summary>
        /// Same as above, but with the closed status text.
        /// </summary>
        public void ReceiptCloseSendDingTalk(string receiptId)
        {
            ReceiptCancelOrCloseNotice(receiptId, "已关闭");
        }

        /// <summary>
        /// Sends one message per distinct RD_UDF1 on the receipt's detail rows, so each applicant
        /// sees only their own lines.
        /// </summary>
        private void ReceiptCancelOrCloseNotice(string receiptId, string operationType)
        {
            string token = GetAccessToken();
            string result = $"https://oapi.dingtalk.com/topapi/message/mass/send?access_token={token}";
            //根据入库单主单Id查询主单
            var res = _repo.GetByID<receipt>(receiptId);
            var actualShipDate = res.RECEIPT_DATE;
            var externalReceiptId = res.EXTERNAL_RECEIPT_ID2;
            var receiptId1 = res.RECEIPT_ID;

            int lineId = 0;//序号
            //根据入库单主单Id查询入库明细
            var res1 = _repo.GetByQuery<v_receipt_detail>(x => x.RECEIPT_ID == receiptId);
            // Rows are grouped by RD_UDF1 only to get the distinct applicant values, and each
            // value drives one message.
            foreach (var g in res1.GroupBy(x => new { x.RD_UDF1 }).Select(a => new { a.Key.RD_UDF1 }).ToList())
            {
                // RD_UDF1 must contain a "-". "E001-Name" gives code "E001" and name "Name", and a
                // value without "-" makes index 1 throw.
                string userCode = g.RD_UDF1.Split("-")[0];
                string applyPerson = g.RD_UDF1.Split("-")[1];

                StringBuilder info = new StringBuilder($"您好，您申购的物资{operationType}，请关注！");
                info.Append("\n申购人：" + applyPerson);
                info.Append($"\n入库日期：{actualShipDate.ToString()}");
                info.Append("\n送货单号：" + externalReceiptId);
                info.Append("\n入库单号：" + receiptId1);
                info.Append("\n入库明细：");
                // Keeps only this applicant's rows, then groups them by owner, SKU, name and
                // creator. ORIGINAL_QTY (ordered) and RECEIVED_QTY are summed, and the amount is
                // received quantity times the first row's LOT_ATTR02.
                var item11 = res1.FindAll(d => d.RD_UDF1 == g.RD_UDF1).GroupBy(x => new { x.OWNER_ID, x.SKU_ID, x.SKU_NAME, x.RD_UDF1, x.CREATED_BY },
                    (x, y) => new
                    {
                        OWNER_ID = x.OWNER_ID,
                        SKU_ID = x.SKU_ID,
                        SKU_NAME = x.SKU_NAME,
                        RD_UDF1 = x.RD_UDF1,
                        CREATED_BY = x.CREATED_BY,
                        ORIGINAL_QTY = y.Sum(d => d.ORIGINAL_QTY),
                        RECEIVED_QTY = y.Sum(d => d.RECEIVED_QTY),
                        UOM_ID = y.FirstOrDefault().UOM_ID,
                        AMOUNT = Convert.ToDecimal(y.Sum(d => d.RECEIVED_QTY) * Convert.ToDecimal(y.FirstOrDefault().LOT_ATTR02)).ToString("#.##")
                    }).ToList();
                foreach (var item21 in item11)
                {
                    // IndexOf + 1 gives a 1-based position within this applicant's list, so
                    // numbering restarts at 1 in each message.
                    lineId = item11.IndexOf(item21) + 1;
                    var ownerId = item21.OWNER_ID;
                    var skuId = item21.SKU_ID;
                    var skuName = item21.SKU_NAME;
                    var qty = item21.RECEIVED_QTY;//到货量
                    var originalQty = item21.ORIGINAL_QTY;//订单量
                    var uom = item21.UOM_ID;
                    var amount = item21.AMOUNT;
                    LogEx.LogInfo($"订单分组后的OWNER_ID为{item21.OWNER_ID}，SKU_ID为{item21.SKU_ID}");
                    LogEx.LogInfo($"RQ220919005需求 改动查询 OWNER_ID 为 PRILALIX");
                    // The SKU spec is looked up under a fixed owner ID literal instead of the
                    // row's OWNER_ID.
                    var ownerId1 = "PRILALIX";
                    var sku = _repo.GetByID<Model.Models.sku>(ownerId1, item21.SKU_ID);
                    string spec = string.Empty;
                    if (sku != null)
                    {
                        spec = $"{sku.SKU_STYLE}-{sku.SKU_SPEC}";
                    }

                    // The receiver name is the first user that GetUsers returns for the row's
                    // CREATED_BY.
                    var createByName = GetUsers(item21.CREATED_BY).FirstOrDefault().UserName;
                    string lot06 = $"{lineId}、名称：{item21.SKU_ID}-{item21.SKU_NAME}  规格：{spec}  订单量：{originalQty}  收货量：{qty}-{uom}  金额：{amount}  收货人：{createByName}";
                    info.Append($"\n{lot06}");
                }
                var text = info.ToString();
                var drtoj = Newtonsoft.Json.JsonConvert.SerializeObject(new SendMsgDto { is_to_all = false, unionid = "UNIONID_PLACEHOLDER", is_preview = true, text_content = text, msg_type = "text", uuid = "48566508-3eeeee1u2222f35", userid_list = userCode });
                LogEx.LogInfo(result.Split('?')[0]);
                LogEx.LogInfo(drtoj);
                // Each applicant's send is checked on its own. A failure is logged and the loop
                // goes on to the next applicant.
                SendResponseDto res3 = JsonConvert.DeserializeObject<SendResponseDto>(HttpPost(result, drtoj));
                if (res3.errcode != "0")
                {
                    LogEx.LogInfo("发送钉钉通知异常：" + res3.errmsg);
                }
                else
                {
                    LogEx.LogInfo(res3.errmsg);
                }


            }
        }

        /// <summary>
        /// Notifies the applicant in SO_UDF6 that a shipping order was cancelled. It logs an error
        /// and sends nothing if the order is missing from v_shipping_list or SO_UDF6 is empty.
        /// </summary>
        public void CancelShippingOrderSendDingTalk(string shippingOrderId)
        {
            string token = GetAccessToken();
            string result = $"https://oapi.dingtalk.com/topapi/message/mass/send?access_token={token}";
            //根据出库单查询主单用于拼接主单自定义6（申请人）
            var res = _repo.Get<v_shipping_list>(s=>s.SHIPPING_ORDER_ID==shippingOrderId);
            if (res == null)
            {
                LogEx.LogError($"出库单{shippingOrderId}不存在");
                return;
            }

            if (string.IsNullOrEmpty(res.SO_UDF6))
            {
                LogEx.LogError($"出库单{shippingOrderId}主单自定义6未维护对应的钉钉工号");
                return;
            }
            // SO_UDF6 must contain a "-". The first part is the recipient code and the second part
            // is the name shown on the reviewer line.
            var userCode = res.SO_UDF6.Split("-")[0].ToString();
            var personName = res.SO_UDF6.Split("-")[1].ToString();
            StringBuilder info = new StringBuilder($"您好，您申请的单据已被取消，请关注！");
            info.Append($"\n出库单号：{shippingOrderId}");
            info.Append($"\n外部订单号：{res.EXTERNAL_ORDER_ID2}");
            // UPDATED_DATE is read through .Value, so the view row must carry an update date. It
            // is printed as yyyy-MM-dd.
            info.Append($"\n取消日期：{res.UPDATED_DATE.Value.ToString("yyyy-MM-dd")}");
            info.Append($"\n审核人：{personName}");
            var text = info.ToString();
            var drtoj = Newtonsoft.Json.JsonConvert.SerializeObject(new SendMsgDto { is_to_all = false, unionid = "UNIONID_PLACEHOLDER", is_preview = true, text_content = text, msg_type = "text", uuid = "48566508-3eeeee1u2222f35", userid_list = userCode });
            LogEx.LogInfo(result.Split('?')[0]);
            LogEx.LogInfo(drtoj);
            // The reply is handled the same way as the other sends: errmsg is logged whether
            // errcode is "0" or not.
            SendResponseDto res1 = JsonConvert.DeserializeObject<SendResponseDto>(HttpPost(result, drtoj));
            if (res1.errcode != "0")
            {
                LogEx.LogInfo($"发送钉钉通知异常：{res1.errmsg}");
                return;
            }
            LogEx.LogInfo(res1.errmsg);
        }

        /// <summary>
        /// Receipt counterpart of the shipping cancel notice. It reads v_receipt_list and takes the
        /// recipient from R_UDF1.
        /// </summary>
        public void CancelReceiptOrderSendDingTalk(string receiptId)
        {
            string token = GetAccessToken();
            string result = $"https://oapi.dingtalk.com/topapi/message/mass/send?access_token={token}";
            //根据入库单查询主单用于拼接主单自定义1（申请人）
            var res = _repo.Get<v_receipt_list>(s => s.RECEIPT_ID == receiptId);
            if (res == null)
            {
                LogEx.LogError($"入库单{receiptId}不存在");
                return;
            }
            if (string.IsNullOrEmpty(res.R_UDF1))
            {
                LogEx.LogError($"入库单{receiptId}主单自定义1未维护对应的钉钉工号");
                return;
            }
            // R_UDF1 follows the same "code-name" layout. A value without "-" makes index 1 throw.
            var userCode = res.R_UDF1.Split("-")[0].ToString();
            var personName = res.R_UDF1.Split("-")[1].ToString();
            StringBuilder info = new StringBuilder($"您好，您申请的单据已被取消，请关注！");
            info.Append($"\n入库单号：{receiptId}");
            info.Append($"\n外部订单号：{res.EXTERNAL_RECEIPT_ID2}");
            info.Append($"\n取消日期：{res.UPDATED_DATE.Value.ToString("yyyy-MM-dd")}");
            info.Append($"\n审核人：{personName}");
            var text = info.ToString();
            var drtoj = Newtonsoft.Json.JsonConvert.SerializeObject(new SendMsgDto { is_to_all = false, unionid = "UNIONID_PLACEHOLDER", is_preview = true, text_content = text, msg_type = "text", uuid = "48566508-3eeeee1u2222f35", userid_list = userCode });
            LogEx.LogInfo(result.Split('?')[0]);
            LogEx.LogInfo(drtoj);
            // A failed send is logged and the method returns, and the notice is not retried.
            SendResponseDto res1 = JsonConvert.DeserializeObject<SendResponseDto>(HttpPost(result, drtoj));
            if (res1.errcode != "0")
            {
                LogEx.LogInfo($"发送钉钉通知异常：{res1.errmsg}");
                return;
            }
            LogEx.LogInfo(res1.errmsg);
        }
    }
}
