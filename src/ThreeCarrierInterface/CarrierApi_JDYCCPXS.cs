/*
 * Adapts the CarrierApi_JDWL flow to an order service addressed through the CLPS LOPDN value. The
 * constructor and property overrides supply the create and query endpoint paths, the token key
 * names and LOPDN, and the base class builds, signs and sends the requests. ParseWebResponse turns
 * the create reply into a Result whose data is the deliveryOrderCode, and keeps the parsed reply
 * in a field. ProcessPrintReponse reads the query reply and re-sends the query with the same
 * PrintArgs while no expressCode is present. It then rewrites resResponse with the express code
 * plus station, weight and waybill extras, and the remaining classes are the JSON shapes of these
 * replies.
 */
using SCM.WMS7.Proxy.ApiClientEx;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.Framework;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.ThreeCarrierInterface
{
    public class CarrierApi_JDYCCPXS : CarrierApi_JDWL
    {
        /// <summary>
        /// Last parsed create reply, overwritten on every ParseWebResponse call.
        /// </summary>
        private JDYCCPXSTransportsoorderReponse res;
        /// <summary>
        /// Counts re-sent print queries across recursive ProcessPrintReponse calls. It is set to
        /// zero in the constructor and only incremented afterwards, so the retry budget belongs to
        /// the instance rather than to a single call.
        /// </summary>
        private int retryCount;
        public CarrierApi_JDYCCPXS(IWmsWorkContext unity) : base(unity)
        {
            // Endpoint paths used by the base class: method for creating the order, printMethod
            // for querying it back. printMethod is also reused unchanged by the retry in
            // ProcessPrintReponse.
            this.method = "/clpsopengwservice/transportsoorder";
            this.printMethod = "/clpsopengwservice/querykasoorder";
            this.retryCount = 0;
        }

        /// <summary>
        /// Overrides the names the base class uses for this carrier's access and refresh token
        /// values.
        /// </summary>
        protected override string JDWL_ACCESSTOKEN => "WAYBILLNO_JDYCCPXS_ACCESSTOKEN";
        protected override string JDWL_REFRESHTOKEN => "WAYBILLNO_JDYCCPXS_REFRESHTOKEN";
        /// <summary>
        /// The create and print requests both send the same LOPDN value.
        /// </summary>
        protected override string LOPDN => "CLPS";
        protected override string PRINT_LOPDN => "CLPS";

        /// <summary>
        /// Reports WaybillPrintDataJson as the print type to the base class.
        /// </summary>
        protected override WaybillPrintType PrintType => WaybillPrintType.WaybillPrintDataJson;

        /// <summary>
        /// Success needs a flag of exactly "success" (case-sensitive ordinal comparison) and a
        /// non-empty deliveryOrderCode. For example, {"flag":"success","deliveryOrderCode":""}
        /// yields flag false with data "". The message is passed through as msg in either case.
        /// </summary>
        protected override Result<string> ParseWebResponse(string response)
        {
            this.res = JsonConvert.DeserializeObject<JDYCCPXSTransportsoorderReponse>(response);
            return new Result<string>
            {
                flag = this.res.flag == "success" && !string.IsNullOrEmpty(this.res?.deliveryOrderCode),
                data = this.res?.deliveryOrderCode,
                msg = this.res?.message
            };
        }

        /// <summary>
        /// Handles the reply to the printMethod query. A reply that deserializes to null throws at
        /// once. A reply without deliveryOrder or expressCode triggers a fresh SendRequest with the
        /// same PrintArgs, a one-second pause and a recursive call on the new reply. retryCount
        /// values 0 through 3 are allowed, so at most four extra queries are made before a
        /// BusinessException ends the chain.
        /// </summary>
        protected override void ProcessPrintReponse(string printResponse)
        {
            JDYCCPXSSoQueryReponse data = new JDYCCPXSSoQueryReponse();
            data = JsonConvert.DeserializeObject<JDYCCPXSSoQueryReponse>(printResponse);
            if (data == null)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException($"获取京东物流云仓达获取运单信息序列化失败,[{printResponse}],请检查！");
            }

            if (data.deliveryOrder == null || string.IsNullOrWhiteSpace(data.deliveryOrder.expressCode))
            {
                var returnData = String.Empty;
                if (retryCount <= 3)
                {
                    returnData = CarrierApi_JDWL.SendRequest(jdWLPrintUrl, printMethod,
                        PRINT_LOPDN, PrintArgs.Common.AppKey, PrintArgs.Common.AppSecret,
                        PrintArgs.Common.AccessToken, "2.0", PrintArgs.Data);
                    // Each retry logs the order id, the retry index and the raw reply before
                    // waiting.
                    Quantum.FrameWorkCore.Log.LogEx.LogInfo(
                        $"订单{Request.SHIPPING_ORDER_ID}重试{retryCount}获取运单号接口返回数据:{returnData}");
                    // The sleep blocks the calling thread between queries, so a full retry chain
                    // adds about four seconds.
                    System.Threading.Thread.Sleep(1000);
                    retryCount++;
                    // The recursive call does all remaining work, including the final resResponse
                    // update, so the return stops this frame from carrying on with the empty data.
                    this.ProcessPrintReponse(returnData);
                    return;
                }

                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException($"获取京东物流云仓达包裹信息为空,[{returnData}],请检查！");
            }

            // Captures the waybill held in resResponse before it is overwritten below, so the
            // value survives in UDF6.
            var wayBillNo = this.resResponse.WayBill;
            // Only the first package is read. A null or empty list leaves package null, and UDF3
            // then becomes null.
            var package = data.packages?.FirstOrDefault();
            var deliveryOrder = data.deliveryOrder;
            var expressCode = deliveryOrder?.expressCode;
            // When PRINT_REPORT_ID is set, it is appended after a comma. For example, expressCode
            // "EC1" with PRINT_REPORT_ID "R7" gives "EC1,R7", while UDF7 below keeps the bare
            // "EC1".
            if (!string.IsNullOrEmpty(CarrierInterface.PRINT_REPORT_ID))
            {
                expressCode = $"{expressCode},{CarrierInterface.PRINT_REPORT_ID}";
            }


            // WayBill and WayBillResult.data both take the possibly suffixed value.
            this.resResponse.WayBill = expressCode;
            this.resResponse.WayBillResult.data = expressCode;
            // A new UDFSettingDTO replaces whatever UdfSetingDto held. UDF4 and UDF5 are not set
            // in this initializer.
            this.resResponse.UdfSetingDto = new UDFSettingDTO()
            {
                UDF1 = deliveryOrder?.receiverInfo?.stationName,
                UDF2 = deliveryOrder?.receiverInfo?.stationAddress,
                UDF3 = package?.weight,
                UDF6 = wayBillNo,
                UDF7 = deliveryOrder?.expressCode
            };
            LogEx.LogInfo("订单[" + this.orderCache?.GetOrder()?.SHIPPING_ORDER_ID + "]京东物流云仓达打印返回信息：" +
                          this.resResponse.WayBill);
        }

        /// <summary>
        /// Does nothing, so this override adds no carrier-specific values to the print arguments.
        /// </summary>
        protected override void ConvertOtherPrintInfo(ThreeCarrierInterfaceAPIProxy.Args args)
        {
        }

        /// <summary>
        /// Returning null supplies no custom print area for this carrier.
        /// </summary>
        protected override CustomizeAreaPrintInfo GetCustomizeAreaPrintInfo()
        {
            return null;
        }
    }


    /// <summary>
    /// Create reply; its deliveryOrderCode is what ParseWebResponse returns as the Result data.
    /// </summary>
    public class JDYCCPXSTransportsoorderReponse : JDYCCPXSBaseReponse
    {
        public string deliveryOrderCode { get; set; }
        public string createTime { get; set; }

    }

    /// <summary>
    /// Query reply read by ProcessPrintReponse. Only deliveryOrder and packages are used in this
    /// class; the other lists are mapped but not read here.
    /// </summary>
    public class JDYCCPXSSoQueryReponse : JDYCCPXSBaseReponse
    {
        public int? totalLines { get; set; }

        public List<SoWayBillNoOrderStatus> orderStatusList { get; set; }

        public List<SerialNumberDto> serialNumberList { get; set; }

        public List<SoPackage> packages { get; set; }

        public List<OrderLine> orderLines { get; set; }

        public DeliveryOrder deliveryOrder { get; set; }
    }

    /// <summary>
    /// Order header from the query reply. A present expressCode is what ends the retry loop, and
    /// receiverInfo supplies the station fields copied to UDF1 and UDF2.
    /// </summary>
    public class DeliveryOrder
    {
        public string deliveryOrderCode { get; set; }

        public string deliveryOrderId { get; set; }

        public string salesPlatformOrderNo { get; set; }

        public string salePlatformSource { get; set; }

        public string salesPlatformCreateTime { get; set; }

        public string warehouseCode { get; set; }

        public string orderType { get; set; }

        public string status { get; set; }

        public int? confirmType { get; set; }

        public string outBizCode { get; set; }

        public string orderConfirmTime { get; set; }

        public string expectDate { get; set; }

        public string operatorCode { get; set; }

        public string operatorName { get; set; }

        public string operateTime { get; set; }

        public string ownerNo { get; set; }

        public string shopNo { get; set; }

        public double? arAmount { get; set; }

        public string buyerMessage { get; set; }

        public string orderMark { get; set; }

        public string afterSalesName { get; set; }

        public string afterSalesMobile { get; set; }

        public string afterSalesAddress { get; set; }

        public string pinAccount { get; set; }

        public string splitFlag { get; set; }

        public string splitClpsSoNos { get; set; }

        public sbyte? transType { get; set; }

        public string expectDeliveryDate { get; set; }

        public SoReceiverInfo receiverInfo { get; set; }

        public List<Invoice> invoices { get; set; }

        public string deliveryDate { get; set; }

        public string expressCode { get; set; }
    }

    public class Invoice
    {
        public string header { get; set; }

        public double? amount { get; set; }

        public string content { get; set; }

        public List<InvoiceItem> detail { get; set; }

        public string code { get; set; }

        public string number { get; set; }
    }

    public class InvoiceItem
    {
        public string itemName { get; set; }

        public string unit { get; set; }

        public double? price { get; set; }

        public int? quantity { get; set; }

        public double? amount { get; set; }
    }

    public class SoReceiverInfo
    {
        public string stationNo { get; set; }

        public string stationName { get; set; }

        public string stationAddress { get; set; }

        public string name { get; set; }

        public string zipCode { get; set; }

        public string tel { get; set; }

        public string mobile { get; set; }

        public string email { get; set; }

        public string province { get; set; }

        public string city { get; set; }

        public string area { get; set; }

        public string town { get; set; }

        public string detailAddress { get; set; }
    }

    /// <summary>
    /// Quantities appear both as nullable double (actualOutQty, planOutQty) and as nullable int
    /// (planQty, actualQty).
    /// </summary>
    public class OrderLine
    {
        public double? actualOutQty { get; set; }

        public int? orderLineNo { get; set; }

        public string inventoryType { get; set; }

        public int? planQty { get; set; }

        public double? planOutQty { get; set; }

        public string ownerCode { get; set; }

        public string itemCode { get; set; }

        public string batchCode { get; set; }

        public string subSourceCode { get; set; }

        public int? actualQty { get; set; }

        public string productDate { get; set; }

        public string itemId { get; set; }

        public string produceCode { get; set; }

        public List<ItemBatch> batchs { get; set; }

        public string itemName { get; set; }

        public string extCode { get; set; }

        public string qrCode { get; set; }

        public string orderSourceCode { get; set; }

        public string expireDate { get; set; }
    }

    /// <summary>
    /// Unlike OrderLine, this class holds actualOutQty as a string.
    /// </summary>
    public class ItemBatch
    {
        public string produceCode { get; set; }

        public string actualOutQty { get; set; }

        public string inventoryType { get; set; }

        public string batchCode { get; set; }

        public string expireDate { get; set; }

        public List<BatAttr> batAttrList { get; set; }

        public string productDate { get; set; }

        public int? actualQty { get; set; }
    }

    public class BatAttr
    {
        public string batchKey { get; set; }

        public string batchValue { get; set; }
    }

    /// <summary>
    /// Dimensions and weights are kept as strings; weight is copied unchanged into UDF3.
    /// </summary>
    public class SoPackage
    {
        public string theoreticalWeight { get; set; }

        public string length { get; set; }

        public string logisticsCode { get; set; }

        public string weight { get; set; }

        public string logisticsName { get; set; }

        public string volume { get; set; }

        public List<PackageMaterial> packageMaterialList { get; set; }

        public string packageCode { get; set; }

        public string width { get; set; }

        public string invoiceNo { get; set; }

        public List<PackageItem> items { get; set; }

        public string height { get; set; }
    }

    public class PackageItem
    {
        public string itemId { get; set; }

        public int? quantity { get; set; }

        public string itemCode { get; set; }
    }

    public class PackageMaterial
    {
        public int? quantity { get; set; }

        public string type { get; set; }
    }

    public class SerialNumberDto
    {
        public string itemId { get; set; }

        public string itemNo { get; set; }

        public int? qty { get; set; }

        public List<string> serialNos { get; set; }
    }

    public class SoWayBillNoOrderStatus
    {
        public int? soStatusCode { get; set; }

        public string soStatusName { get; set; }

        public string operateTime { get; set; }

        public string operateUser { get; set; }
    }

    /// <summary>
    /// Fields shared by the three reply types in this file. ParseWebResponse compares flag with
    /// "success".
    /// </summary>
    public class JDYCCPXSBaseReponse
    {
        public string flag { get; set; }
        public string code { get; set; }
        public string message { get; set; }
    }

    /// <summary>
    /// Reply shape carrying a wbNo and soNo pair inside coCreateResponseData.
    /// </summary>
    public class JDYCCPXSWaybillNoResponse : JDYCCPXSBaseReponse
    {
        public CoCreateResponseData coCreateResponseData { get; set; }
    }

    public class CoCreateResponseData
    {
        public string wbNo { get; set; }
        public string soNo { get; set; }
    }
}
