/*
 * Builds, signs and posts an electronic waybill request to a carrier interface, and returns the
 * raw reply text. SetParam must be called first, because GetWayBill reads the order, owner,
 * carrier and multi-package data it stores. GetWayBill checks that each party has a phone number
 * and lets ProcessCarrierInterfaceSetting produce the request JSON and the URL. It then overrides
 * the package count and weight, signs the JSON with MD5 and sends it as a form post through Post.
 * Any exception inside GetWayBill is logged and returned as a failed Result rather than thrown.
 */
using SCM.WMS7.Proxy.ApiClientEx;
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Security.Cryptography;
using System.Collections.Generic;
using Quantum;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Newtonsoft.Json;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore;
using SCM.RoleManage.DTO;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebApp;

namespace SCM.WMS7.Service.ThreeCarrierInterface
{
    public class CarrierApi_XF : BaseCarrierApi
    {
        private CrudRepositoryBase _crud;
        private UnitOfWork<scmwmsContext> _unitofWork;
        private IWmsWorkContext _unity;
        private WHConfigQueryDTO _whModel;
        private UDFSettingDTO _udfSettingDto;
        private CarrierEditDTO _carrier;
        private ShippingOrderEditDTO _order;
        private ShippingPackingDetailQueryDTO _packingDetail;
        private List<ShippingPackingDetailListQueryDTO> _packingDetailList;
        private OwnerEditDTO _owner;
        private CarrierInterfaceEditDTO _carrierInterface;
        private decimal _cartonWeight;
        private bool _isWave;
        private UDFSettingDTO _reportValueInfo;
        private bool _isParentchildMonogram;
        private MultiPackageInfo _multiPackageInfo;

        public CarrierApi_XF(IWmsWorkContext unity, CrudRepositoryBase crud, UnitOfWork<scmwmsContext> unitOfWork)
        {
            _unity = unity;
            _crud = crud;
            this._unitofWork = unitOfWork;
        }

        /// <summary>
        /// Only stores its arguments; nothing is checked here. caseCount is accepted but not
        /// stored.
        /// </summary>
        public void SetParam(CarrierEditDTO carrier, ShippingOrderEditDTO order, ShippingPackingDetailQueryDTO packingDetail, List<ShippingPackingDetailListQueryDTO> packingDetailList, OwnerEditDTO owner, CarrierInterfaceEditDTO carrierInterface, UDFSettingDTO udfSettingDto, decimal cartonWeight, bool isWave, int caseCount, UDFSettingDTO reportValueInfo = null, WHConfigQueryDTO whModel = null, bool isParentchildMonogram = false,MultiPackageInfo multiPackageInfo = null)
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
            _isParentchildMonogram = isParentchildMonogram;
            _multiPackageInfo = multiPackageInfo;
        }

        public Result<string> GetWayBill()
        {
            try
            {
                //收件人和发件人都必须填一个手机号和固定电话
                if (string.IsNullOrWhiteSpace(_order.CUSTOMER_PHONE) && string.IsNullOrWhiteSpace(_order.CUSTOMER_FAX))
                {
                    return Result<string>.CreateFail("收件人-电话与手机，必填一个!");
                }

                if (string.IsNullOrWhiteSpace(_owner.OWNER_PHONE1) && string.IsNullOrWhiteSpace(_owner.OWNER_PHONE2))
                {
                    return Result<string>.CreateFail("发件人-电话与手机，必填一个!");
                }
                
                var execMessage = "";
                ProcessCarrierInterfaceSetting processData = new ProcessCarrierInterfaceSetting();
                // The settings processor turns the stored order, carrier, owner and packing data
                // into the request JSON and the interface URL. A null result ends the call as a
                // failure.
                processData.SetParam(_carrierInterface, _order, _carrier, _packingDetailList, _owner, _cartonWeight, _packingDetail, _whModel, _reportValueInfo);
                var xpOpenApiResponse = processData.BuildCarrierInterfaceSetting();
                if (!string.IsNullOrEmpty(execMessage) || xpOpenApiResponse == null)
                {
                    return Result<string>.CreateFail(execMessage);
                }
                XFRequestItem param = Newtonsoft.Json.JsonConvert.DeserializeObject<XFRequestItem>(xpOpenApiResponse.RequestData);
                // The package count and weight from the multi-package info replace whatever the
                // processor put in the JSON. A null _multiPackageInfo raises an exception here,
                // which the catch below turns into a failed result.
                param.VPacknum = _multiPackageInfo.multiPackageQty;
                param.VWeight = Convert.ToDouble(_multiPackageInfo.weight);
                var content = Newtonsoft.Json.JsonConvert.SerializeObject(param);
               
                // The signature is the MD5 of the serialized JSON followed by the app id and app
                // key. It is computed on the unencoded text, before URL-encoding.
                var sign = GetMd5(content + param.VAPPID + param.VAPPKey); 
                //固定写法
                var body = System.Web.HttpUtility.UrlEncode(content, Encoding.UTF8);
                //固定写法
                string postData = "key=" + sign + "&body=" + body;
                return Result<string>.CreateSuccess(Post(xpOpenApiResponse.InterfaceUrl, postData));
                

            }
            catch (Exception e)
            {
                // The whole exception is serialized into the log, and the caller gets only its
                // message inside a failed result.
                LogEx.LogInfo("信丰接口错误异常:" + Newtonsoft.Json.JsonConvert.SerializeObject(e));
                return Result<string>.CreateFail("调用电子面单接口发生错误:" + e.Message);
            }
        }
        #region 调用接口

        /// <summary>
        /// 请求接口
        /// </summary>
        /// <param name="url"></param>
        /// <param name="content"></param>
        /// <returns></returns>
        public static string Post(string url, string content)
        {
            //定义一个空字符串存放请求结果
            string result = "";
            //创建请求
            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(url);
            webRequest.Method = "POST";
            //以form表单形式提交
            webRequest.ContentType = "application/x-www-form-urlencoded";
            //定义请求的内容和长度
            byte[] requestBytes;
            requestBytes = System.Text.Encoding.UTF8.GetBytes(content);
            // ContentLength is the UTF-8 byte count, not the character count. Each Chinese
            // character takes three bytes, so the two counts differ.
            webRequest.ContentLength = requestBytes.Length;
            using (Stream requestStream = webRequest.GetRequestStream())
            {
                //写入请求的参数
                requestStream.Write(requestBytes, 0, requestBytes.Length);
                requestStream.Close();
            }
            //定义response为前面的request响应变量，将请求的响应结果放入response
            HttpWebResponse response = (HttpWebResponse)webRequest.GetResponse();
            //获取响应的字符流
            using (StreamReader sr = new StreamReader(response.GetResponseStream(), System.Text.Encoding.UTF8))
            {
                // The reply body is read as UTF-8 and returned unparsed.
                result = sr.ReadToEnd();
            }
            return result;
        }
        #endregion

        #region MD5加密
        /// <summary>
        /// 计算字符串的MD5值
        /// </summary>
        private static string GetMd5(string data)
        {
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            // Produces uppercase hex with no separators. For example, hash bytes 0x0A and 0xFF
            // become "0A-FF" from BitConverter, then "0AFF" once the hyphens are removed, so a
            // full MD5 gives 32 characters.
            return BitConverter.ToString(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(data))).Replace("-", "");
        }
        #endregion
        /// <summary>
        /// Returns the udfSettingDto passed to SetParam, or null if SetParam has not been called.
        /// </summary>
        public UDFSettingDTO GetUdfSettingDto()
        {
            return _udfSettingDto;
        }
    }
}
