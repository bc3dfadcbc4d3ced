/*
 * Obtains a waybill number for one package from the ZTO interface in a single synchronous call.
 * SetParam must run before GetWayBill, which dereferences the stored order, carrier and interface
 * settings; GetUdfSettingDto afterwards returns the UDF values filled from the reply. GetWayBill
 * builds the request JSON through ProcessCarrierInterfaceSetting, swaps in carrier contact
 * placeholders, signs the JSON plus the setting's CustomerName with MD5 and Base64, posts it
 * through HttpRequestHelper.CreatePostSysHttpResponse and turns the reply into a Result<string>.
 * Failures, including exceptions, come back as failed results instead of being thrown.
 */
using SCM.WMS7.Proxy.ApiClientEx;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using Quantum.FrameWorkCore.EFEx;
using System.Text;

namespace SCM.WMS7.Service.ThreeCarrierInterface
{
    /// <summary>
    /// 中通物流接口
    /// 如中通创建订单失败不需要释放订单绑定的子母件
    /// 调用此接口，接口正常返回，外部便会把面单打印出来，并且返回面单号
    /// </summary>
    public class CarrierApi_ZTO
    {
        private CrudRepositoryBase _crud;
        private UnitOfWork<scmwmsContext> _unitofWork;
        private Quantum.Framework.IWmsWorkContext _unity;
        private SCM.RoleManage.DTO.WHConfigQueryDTO _whModel;
        /// <summary>
        /// May be null on entry; GetWayBill creates one when the reply holds a waybill number.
        /// </summary>
        private UDFSettingDTO _udfSettingDto;
        private CarrierEditDTO _carrier;
        private ShippingOrderEditDTO _order;
        private ShippingPackingDetailQueryDTO _packingDetail;
        private List<ShippingPackingDetailListQueryDTO> _packingDetailList;
        private OwnerEditDTO _owner;
        private CarrierInterfaceEditDTO _carrierInterface;
        /// <summary>
        /// Passed through to ProcessCarrierInterfaceSetting when the request data is built.
        /// </summary>
        private decimal _cartonWeight;
        /// <summary>
        /// When true, GetWayBill prefers the second print report ID.
        /// </summary>
        private bool _isWave;
        /*波次取结算承运商直接显示结算承运商，
         *波次配极速面且极速面单接口号有值，
         *则使用波次极速面单号接口号；
         *波次配普通面且普通面单接口号有值，则使用波次普通面单号接口号；其他情况使用当前逻辑*/
        private UDFSettingDTO _reportValueInfo; //需要传递到中通打印面单里打印的报文对象

        public CarrierApi_ZTO(
            Quantum.Framework.IWmsWorkContext unity,
            CrudRepositoryBase crud,
            UnitOfWork<scmwmsContext> unitOfWork
            )
        {
            this._unity = unity;
            this._crud = crud;
            this._unitofWork = unitOfWork;
        }

        /// <summary>
        /// Only stores its arguments; reportValueInfo and whModel are optional and are forwarded to
        /// ProcessCarrierInterfaceSetting.
        /// </summary>
        public void SetParam(CarrierEditDTO carrier, ShippingOrderEditDTO order, ShippingPackingDetailQueryDTO packingDetail, List<ShippingPackingDetailListQueryDTO> packingDetailList, OwnerEditDTO owner, CarrierInterfaceEditDTO carrierInterface, UDFSettingDTO udfSettingDto, decimal cartonWeight, bool isWave, UDFSettingDTO reportValueInfo = null, SCM.RoleManage.DTO.WHConfigQueryDTO whModel = null)
        {
            this._carrier = carrier;
            this._order = order;
            this._packingDetail = packingDetail;
            this._packingDetailList = packingDetailList;
            this._owner = owner;
            this._carrierInterface = carrierInterface;
            this._udfSettingDto = udfSettingDto;
            this._cartonWeight = cartonWeight;
            this._isWave = isWave;
            this._reportValueInfo = reportValueInfo;
            this._whModel = whModel;
        }

        public Result<string> GetWayBill()
        {
            try
            {
                // Checked before any request is made; a whitespace-only phone counts as missing.
                if (string.IsNullOrWhiteSpace(_order.CUSTOMER_PHONE))
                {
                    return Result<string>.CreateFail("收件人-电话与手机，必填一个!");
                }

                string resMes = "";
                var carrierSetProcess = new ProcessCarrierInterfaceSetting();
                carrierSetProcess.SetParam(_carrierInterface, _order, _carrier, _packingDetailList, _owner, _cartonWeight, _packingDetail, _whModel, _reportValueInfo);
                var carrierSet = carrierSetProcess.BuildCarrierInterfaceSetting();
                // A null setting ends the call with a failed result whose message is resMes.
                if (!string.IsNullOrEmpty(resMes) || carrierSet == null)
                {
                    return Result<string>.CreateFail(resMes);
                }
                // PHONE1 is used unless it is null or empty, then PHONE2; the contact name follows
                // the same rule.
                string contactPhone = string.IsNullOrEmpty(_carrier.CARRIER_PHONE1) ? _carrier.CARRIER_PHONE2 : _carrier.CARRIER_PHONE1;
                string contactMan = string.IsNullOrEmpty(_carrier.CARRIER_CONTACT1) ? _carrier.CARRIER_CONTACT2 : _carrier.CARRIER_CONTACT1;
                // Placeholders in the template are replaced by plain text, so "#CARRIER_PHONE"
                // becomes, for example, "555". A null RequestData throws here and lands in the
                // catch below.
                string requestJson = carrierSet.RequestData.Replace("#CARRIER_PHONE", contactPhone).Replace("#CARRIER_CONTACT", contactMan);
                Quantum.FrameWorkCore.Log.LogEx.LogInfo("接口请求入参：" + requestJson);

                NameValueCollection postParam = new NameValueCollection();
                //请求报文体data
                postParam.Add("data", requestJson);
                NameValueCollection headerParam = new NameValueCollection();
                // The setting's AppKey is sent as the company ID header.
                headerParam.Add("x-companyId", carrierSet.AppKey);

                // The digest is Base64(MD5(requestJson + CustomerName)). It must be computed over
                // the exact JSON that is sent, so requestJson cannot change after this line.
                string sign = EncryptMD5Base64(requestJson + carrierSet.CustomerName, "UTF-8");

                headerParam.Add("x-dataDigest", sign);
                Quantum.FrameWorkCore.Log.LogEx.LogInfo("中通接口地址:" + _carrier.INTERFACE_URL);
                Quantum.FrameWorkCore.Log.LogEx.LogInfo("中通接口参数:DataSign="+ sign + ",RequestData=" + requestJson + ",companyId=" + carrierSet.AppKey + " ");
                string resStr = string.Empty;
                // Waits up to 5000 ms and sends no cookies. The helper writes the first
                // parameter's value without its key, so the request body is the JSON itself.
                resStr = HttpRequestHelper.CreatePostSysHttpResponse
                    (_carrier.INTERFACE_URL
                    , headerParam
                    , postParam
                    , 5000
                    , System.Text.Encoding.UTF8
                    , null);

                if (string.IsNullOrWhiteSpace(resStr))
                {
                    return Result<string>.CreateFail("调用接口返回为空!日志ID：" + Quantum.FrameWorkCore.Log.LogEx.GetTransactionId());
                }
                Quantum.FrameWorkCore.Log.LogEx.LogInfo("中通接口返回数据:"+resStr);

                //创建成功后，返回单号，传入打印机进行打印面单。并且返回运单号。
                ZTOResponse obj = Quantum.FrameWorkCore.JsonEx.JsonConvert.DeserializeObject<ZTOResponse>(resStr);

                // A null deserialized object throws here and is turned into a failed result by the
                // catch.
                if (!obj.status)
                {
                    return Result<string>.CreateFail("调用接口返回错误:接口调用失败,失败信息：" + obj.message + ";日志ID：" + Quantum.FrameWorkCore.Log.LogEx.GetTransactionId());
                }

                // A null result object also throws here and is caught below.
                string waybillNo = obj.result.billCode;
                if (string.IsNullOrWhiteSpace(waybillNo))
                {
                    return Result<string>.CreateFail("调用接口返回运单号为空;日志ID：" + Quantum.FrameWorkCore.Log.LogEx.GetTransactionId());
                }
                if (_udfSettingDto == null)
                {
                    _udfSettingDto = new UDFSettingDTO();
                }
                // UDF1 to UDF4 are set only when the reply has bigMarkInfo; otherwise the DTO
                // keeps its earlier values.
                if(obj.result!= null
                    && obj.result.bigMarkInfo != null)
                {
                    _udfSettingDto.UDF1 = obj.result.bigMarkInfo.bagAddr;
                    _udfSettingDto.UDF2 = obj.result.bigMarkInfo.mark;
                    _udfSettingDto.UDF3 = obj.result.siteCode;
                    _udfSettingDto.UDF4 = obj.result.orderCode;
                }

                string resMsg = string.Empty;

                if (_isWave)
                {
                    // For waves, PrintReportID2 wins when set. If the setting has neither ID, the
                    // interface's PRINT_REPORT_ID2 and then PRINT_REPORT_ID are tried.
                    carrierSet.PrintReportID = string.IsNullOrEmpty(carrierSet.PrintReportID2) ? carrierSet.PrintReportID : carrierSet.PrintReportID2;
                    if (string.IsNullOrEmpty(carrierSet.PrintReportID))
                    {
                        carrierSet.PrintReportID = string.IsNullOrEmpty(_carrierInterface?.PRINT_REPORT_ID2) ? _carrierInterface?.PRINT_REPORT_ID : _carrierInterface?.PRINT_REPORT_ID2;
                    }
                }

                if (!string.IsNullOrEmpty(carrierSet.PrintReportID))
                {
                    // The report ID is appended after a comma, for example "7860001" and "R1" give
                    // "7860001,R1", so callers must split the returned data.
                    waybillNo += "," + carrierSet.PrintReportID;
                }

                var res = Result<string>.CreateSuccess(waybillNo);
                res.msg = resMsg;
                return res;
            }
            catch (Exception ex)
            {
                // Every exception, including network timeouts, becomes a failed result carrying
                // the transaction ID.
                return Result<string>.CreateFail("调用【创建订单】-获取运单号接口发生错误:" + ex.Message + "日志ID：" + Quantum.FrameWorkCore.Log.LogEx.GetTransactionId());
            }
        }

        public UDFSettingDTO GetUdfSettingDto()
        {
            // Returns null when no DTO was passed to SetParam and no reply has filled one.
            return this._udfSettingDto;
        }

        /// <summary>
        /// An unknown charset name makes GetEncoding throw, and the method then falls back to UTF-8
        /// instead of failing.
        /// </summary>
        private string EncryptMD5Base64(string encryptStr, string charset = "UTF-8")
        {
            var md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
            byte[] bytes;
            try
            {
                bytes = System.Text.Encoding.GetEncoding(charset).GetBytes(encryptStr);
            }
            catch (Exception)
            {
                bytes = System.Text.Encoding.UTF8.GetBytes(encryptStr);
            }
            byte[] md5Bytes = md5.ComputeHash(bytes);
            // A 16-byte MD5 hash always encodes to a 24-character Base64 string.
            var base64 = Convert.ToBase64String(md5Bytes, 0, md5Bytes.Length);
            return base64;
        }
    }
}
