/*
 * Requests an SF express electronic waybill number for one shipping order and keeps the label
 * fields returned with it. The constructor takes data access objects, and SetParam must supply the
 * carrier, order, owner, packing data and interface settings before GetWayBill runs, because
 * GetWayBill reads them without null checks. GetWayBill chooses between a main-waybill and a
 * sub-waybill request, builds the XML through ProcessCarrierInterfaceSetting, signs it with
 * encrypt, posts it and reads the XML reply through XmlToModel. Label values land in the UDF
 * setting object, which GetUdfSettingDto hands back after the call.
 */
using SCM.WMS7.Proxy.ApiClientEx;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;

using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.DataEx;
using Quantum.FrameWorkCore.UtilityEx;
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Api;
using SCM.RoleManage.DTO;

namespace SCM.WMS7.Service.ThreeCarrierInterface
{
    public class CarrierApi_SFEXPRESS
    {
        Quantum.FrameWorkCore.EFEx.CrudRepositoryBase _crud;
        UnitOfWork<scmwmsContext> _unitofWork;
        Quantum.Framework.IWmsWorkContext _unity;

        private WHConfigQueryDTO _whModel;
        /// <summary>
        /// Receives label fields from GetWayBill, which creates an empty one when SetParam passed
        /// null.
        /// </summary>
        UDFSettingDTO _udfSettingDto;
        CarrierEditDTO _carrier;
        ShippingOrderEditDTO _order;
        ShippingPackingDetailQueryDTO _packingDetail;
        List<ShippingPackingDetailListQueryDTO> _packingDetailList;
        OwnerEditDTO _owner;
        CarrierInterfaceEditDTO _carrierInterface;
        decimal _cartonWeight;
        bool _isWave;
        /// <summary>
        /// 映射值数据
        /// </summary>
        private UDFSettingDTO _reportValueInfo;

        public CarrierApi_SFEXPRESS(
            Quantum.Framework.IWmsWorkContext unity,
            CrudRepositoryBase crud,
            UnitOfWork<scmwmsContext> unitOfWork)
        {
            _unity = unity;
            _crud = crud;
            _unitofWork = unitOfWork;
        }

        /// <summary>
        /// Stores the inputs for the next GetWayBill call. Calling it again replaces every input,
        /// and reportValueInfo and whModel reset to null when they are omitted.
        /// </summary>
        public void SetParam(
            CarrierEditDTO carrier,
            ShippingOrderEditDTO order,
            ShippingPackingDetailQueryDTO packingDetail,
            List<ShippingPackingDetailListQueryDTO> packingDetailList,
            OwnerEditDTO owner,
            CarrierInterfaceEditDTO carrierInterface,
            UDFSettingDTO udfSettingDto,
            decimal cartonWeight,
            bool isWave,
            UDFSettingDTO reportValueInfo = null,
            WHConfigQueryDTO whModel = null)
        {
            _carrier = carrier;
            _order = order;
            _packingDetail = packingDetail;
            _packingDetailList = packingDetailList;
            _owner = owner;
            _carrierInterface = carrierInterface;
            _udfSettingDto = udfSettingDto;
            _cartonWeight = cartonWeight;
            _isWave = isWave;
            _reportValueInfo = reportValueInfo;
            _whModel = whModel;
        }

        /// <summary>
        /// 获取单号
        /// </summary>
        /// <returns></returns>
        public Result<string> GetWayBill()
        {

            try
            {
                // Each side needs at least one non-blank number: the receiver's phone or fax
                // field, and the sender's first or second phone.
                if (string.IsNullOrWhiteSpace(_order.CUSTOMER_PHONE) && string.IsNullOrWhiteSpace(_order.CUSTOMER_FAX))
                {
                    return Result<string>.CreateFail("收件人-电话与手机，必填一个!", null);
                }
                if (string.IsNullOrWhiteSpace(_owner.OWNER_PHONE1) && string.IsNullOrWhiteSpace(_owner.OWNER_PHONE2))
                {
                    return Result<string>.CreateFail("发件人-电话与手机，必填一个!", null);
                }
                string errors = "";
                // A packing row of this order whose SPD_UDF4 starts with "MMM={" marks that the
                // main waybill was already obtained; when such a row exists, the call becomes a
                // sub-waybill request.
                var spd = _crud.GetByQuery<shipping_packing_detail>(n => n.SHIPPING_ORDER_ID == _order.SHIPPING_ORDER_ID && n.SPD_UDF4.StartsWith("MMM={"), true, false).FirstOrDefault();
                bool isGetMainWayBillNumber = true;
                if (spd != null)
                {
                    isGetMainWayBillNumber = false;
                    // The found row's carton number is written into the shared packing detail
                    // before the request is built, so the builder works against that carton.
                    _packingDetail.CARTON_NO = spd.CARTON_NO;
                }

                ProcessCarrierInterfaceSetting pCarrierInterFaceSetting = new ProcessCarrierInterfaceSetting();
                pCarrierInterFaceSetting.SetParam(_carrierInterface, _order, _carrier, _packingDetailList, _owner, _cartonWeight, _packingDetail, _whModel, _reportValueInfo, null);
                CarrierInterfaceCommonArgs carrierInterfaceSetting = pCarrierInterFaceSetting.BuildCarrierInterfaceSetting();

                if (!string.IsNullOrEmpty(errors) || carrierInterfaceSetting == null)
                {
                    return Result<string>.CreateFail(errors, null);
                }

                // The built request text holds two templates separated by '╣', the main-waybill
                // one first and the sub-waybill one second; any other count fails.
                string[] requestDataArray = carrierInterfaceSetting.RequestData.Split('╣');

                if (requestDataArray.Length != 2)
                {
                    return Result<string>.CreateFail("顺丰快递接口请求报文格式不对!", null);
                }
                var requestData = "";
                if (isGetMainWayBillNumber)
                {
                    requestData = requestDataArray[0];
                }
                else
                {
                    //后续子单
                    requestData = requestDataArray[1];
                }


                // 签名
                var verifyCode = encrypt(requestData, carrierInterfaceSetting.AppKey, "UTF-8");

                Dictionary<string, string> dic = new Dictionary<string, string>();
                dic.Add("xml", requestData);
                dic.Add("verifyCode", verifyCode);

                LogEx.LogInfo("顺丰接口地址:" + _carrierInterface.CARRIER_INTERFACE_URL);
                LogEx.LogInfo("顺丰接口参数:xml=" + requestData + ",verifyCode=" + verifyCode);
                // Posts the xml and verifyCode pair as a URL-encoded form to the configured
                // interface address.
                string ret = HttpRequestHelper.GetWebResponse(_carrierInterface.CARRIER_INTERFACE_URL, dic, true, true, "application/x-www-form-urlencoded;charset=utf-8", null);

                LogEx.LogInfo("顺丰接口返回数据:" + ret);

                if (string.IsNullOrWhiteSpace(ret))
                {
                    return Result<string>.CreateFail("调用接口返回为空!", null);
                }

                SfExpressResponse response = XmlToModel<SfExpressResponse>(ret);

                // Only a Head of exactly "OK" counts as success; the failure message carries the
                // whole raw reply.
                if (response.Head != "OK")
                {
                    return Result<string>.CreateFail("调用接口返回错误:" + ret, null);
                }
                string wayBillNumber = string.Empty;

                if (_udfSettingDto == null)
                {
                    _udfSettingDto = new UDFSettingDTO();
                }

                if (isGetMainWayBillNumber)
                {
                    // For a main waybill, UDF1 to UDF4 take the limit type code, destination route
                    // label, destination team code and two-dimension code from the routing label
                    // block of the reply.
                    wayBillNumber = response.body.OrderResponse.mailno;
                    _udfSettingDto.UDF1 = response.body.OrderResponse.rlsInfo.rls_detail.limitTypeCode;
                    _udfSettingDto.UDF2 = response.body.OrderResponse.rlsInfo.rls_detail.destRouteLabel;
                    _udfSettingDto.UDF3 = response.body.OrderResponse.rlsInfo.rls_detail.destTeamCode;
                    _udfSettingDto.UDF4 = response.body.OrderResponse.rlsInfo.rls_detail.twoDimensionCode;
                }
                else
                {
                    // For a sub-waybill, UDF1 to UDF3 are copied from the marked row. UDF4 is that
                    // row's text with the main waybill number replaced by the new sub number, so
                    // the label data follows the new piece.
                    var mailNoZd = response.body.OrderZdNodeResponse.OrderZdResponse.mailno_zd;
                    wayBillNumber = mailNoZd;
                    _udfSettingDto.UDF1 = spd.SPD_UDF1;
                    _udfSettingDto.UDF2 = spd.SPD_UDF2;
                    _udfSettingDto.UDF3 = spd.SPD_UDF3;
                    _udfSettingDto.UDF4 = spd.SPD_UDF4.Replace(response.body.OrderZdNodeResponse.OrderZdResponse.main_mailno, mailNoZd);
                }

                // return_tracking_no 回单单号
                if (!string.IsNullOrWhiteSpace(response?.body?.OrderResponse?.return_tracking_no))
                {
                    // UDF10 changes only when the reply carries a return tracking number;
                    // otherwise any earlier value stays.
                    _udfSettingDto.UDF10 = response?.body?.OrderResponse?.return_tracking_no;
                }

                if (string.IsNullOrWhiteSpace(wayBillNumber))
                {
                    return Result<string>.CreateFail("调用接口返回快递单号为空:" + ret, null);
                }

                if (!string.IsNullOrEmpty(carrierInterfaceSetting.PrintReportID))
                {
                    // A configured print report id is appended after a comma, so waybill X and
                    // report R give "X,R"; callers must split it off.
                    wayBillNumber += "," + carrierInterfaceSetting.PrintReportID;
                }
                var result = Result<string>.CreateSuccess(wayBillNumber);
                result.msg = string.Empty;
                return result;

            }
            catch (Exception ex)
            {
                // Any exception, including XML parse errors and missing reply nodes, becomes a
                // failed result carrying the exception message instead of propagating.
                return Result<string>.CreateFail("调用电子面单接口发生错误:" + ex.Message, null);
            }
        }

        public UDFSettingDTO GetUdfSettingDto()
        {
            // Returns the label fields set by the last GetWayBill run, or whatever SetParam
            // supplied if GetWayBill has not run.
            return _udfSettingDto;
        }


        /// <summary>
        /// 参数加密
        /// </summary>
        /// <param name="content">加密对象</param>
		/// <param name="keyValue">配置文档里有关秘钥</param>
        /// <param name="charset">编码方式</param>
        /// <returns></returns>
        private string encrypt(String content, string keyValue, string charset)
        {
            // The signature is Base64 of the MD5 of the XML with the app key appended, so the
            // 16-byte hash always gives 24 characters.
            content += keyValue;

            return Convert.ToBase64String(MD5(content, charset));

        }


        public byte[] MD5(string str, string charset)
        {
            // Encoding.GetEncoding resolves the charset name, so "UTF-8" hashes the UTF-8 bytes;
            // an unknown name throws.
            return System.Security.Cryptography.MD5.Create().ComputeHash(Encoding.GetEncoding(charset).GetBytes(str));
        }



        /// <summary>
        /// Xml 转 Object
        /// </summary>
        /// <param name="xml"></param>
        /// <returns></returns>
        public static T XmlToModel<T>(string xml)
        {
            // 移除返回xml的头
            xml = Regex.Replace(xml, "<\\?xml*.*?>", "", RegexOptions.IgnoreCase);
            // XmlSerializer maps the remaining text onto T; malformed or mismatched XML throws
            // InvalidOperationException, which GetWayBill catches.
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            using (StringReader sr = new StringReader(xml))
            {
                return (T)serializer.Deserialize(sr);
            }
        }

    }
}
