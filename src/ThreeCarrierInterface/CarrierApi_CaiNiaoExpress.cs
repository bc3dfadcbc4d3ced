/*
 * Asks a carrier HTTP endpoint for a waybill number and keeps the pre-sort details that come back
 * with it. The base proxy drives the calls. BuilderBodyParam posts the data, the customer name and
 * a signature built by MakeSign from GetOriginalSignStr. ParseWebResponse reads the JSON reply
 * into the nested response types and fills the udfSettingDTO field. BuildResponse later copies
 * that field onto the returned response, so parsing must come first on the same instance.
 */
using SCM.WMS7.Proxy.ApiClientEx;
using Quantum.Framework;
using Quantum.Framework.Cryptography;
using Quantum.Framework.DynamicProxy;
using Quantum.Framework.ExceptionHandling;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Xml.Linq;
using SCM.WMS7.DTO;
using SCM.WMS7.Service.ThreeCarrierInterface.Sign;
using SCM.WMS7.Service.ThreeCarrierInterface.Sign.Encrypt;
using SCM.WMS7.Service.ThreeCarrierInterface.Sign.Encode;
using SCM.WMS7.Service.ThreeCarrierInterface.TS;
using CommonDTO = SCM.WMS7.DTO.Api;
using CommonEnum = SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.ThreeCarrierInterface
{
    /// <summary>
    /// 菜鸟的三方对接
    /// </summary>
    public class CarrierApi_CaiNiaoExpress : ThreeCarrierInterfaceAPIPrintProxy
    {
        readonly string method;
        /// <summary>
        /// Stays null until a successful parse creates it, and is reused by later calls on this
        /// instance.
        /// </summary>
        private CommonDTO.UDFSettingDTO udfSettingDTO;
        public CarrierApi_CaiNiaoExpress(IWmsWorkContext unity) : base(unity)
        {
            method = "TMS_WAYBILL_NOTIFY";
        }

        public override object ResponseData
        {
            get
            {
                // Hands out the waybill held by resResponse, wrapped in atl<string>.
                return new atl<string>(resResponse.WayBill);
            }
        }

        protected override EncryptType EncryptType => EncryptType.MD5;
        protected override Sign.Encode.EncodeType EncodeType => Sign.Encode.EncodeType.Hex;
        protected override TS.TSType TSType => TS.TSType.DateTime;

        protected override HttpBaseInfo SetHttpInfo()
        {
            return new HttpBaseInfo
            {
                Url = CarrierInterface.CARRIER_INTERFACE_URL,
                Method = HttpMethod.Post
            };
        }

        /// <summary>
        /// Builds the form body: logistic_provider_id from the customer name, data_digest from the
        /// signature, and logistics_interface from the raw data.
        /// </summary>
        protected override Dictionary<string, string> BuilderBodyParam(Args args)
        {
            return new Dictionary<string, string>
            {
                { "logistic_provider_id",args.Common.CustomerName},
                { "data_digest",args.Sign},
                { "logistics_interface",args.Data}
            };
        }

        #region 打印获取运单号
        /// <summary>
        /// Returns null, so no separate print body is produced for this carrier.
        /// </summary>
        protected override Dictionary<string, string> BuilderPrintBodyParam(Args args)
        {
            return null;
        }

        protected override string GetOriginalPrintSignStr(Args args)
        {
            return null;
        }

        /// <summary>
        /// flag is true only when the reply parses, success is true and the waybill list has an
        /// entry. data then takes the first entry's waybillNo, and is "" otherwise. msg is errorMsg
        /// whatever the outcome.
        /// </summary>
        protected override Result<string> ParseWebResponse(string response)
        {
            var payload = JsonConvert.DeserializeObject<CaiNiaoExpressResponse>(response);

            var result = new Result<string>
            {

                data = (payload!=null&& payload.success && payload.waybillNoInfoList!=null && payload.waybillNoInfoList.Any()) ? (payload?.waybillNoInfoList?.ToList()?.FirstOrDefault()?.waybillNo):"",
                flag = (payload != null && payload.success && payload.waybillNoInfoList != null && payload.waybillNoInfoList.Any()),
                msg = payload?.errorMsg,
            };
            // The UDF fields are written only when a waybill number came back. A failed parse does
            // not clear udfSettingDTO, so it keeps whatever an earlier successful parse stored.
            if (result.flag)
            {
                if (!String.IsNullOrEmpty(result?.data))
                {
                    udfSettingDTO ??= new CommonDTO.UDFSettingDTO();
                    // Joins three pre-sort parts with spaces. For example, "A", "B" and "C" give
                    // "A B C". A null part adds nothing, so its spaces still appear.
                    udfSettingDTO.UDF1 = (payload?.PreSortInfo?.endRdcShortName) + " " + (payload?.PreSortInfo?.siteShortCode) + " " + (payload?.PreSortInfo?.siteAreaCode);
                    // Looks up the extension field whose key matches exactly and takes the first
                    // one. A missing list, key or value gives "".
                    udfSettingDTO.UDF2 = payload?.PreSortInfo?.extendFields?.FirstOrDefault(p => p.key == "firstRdcShortName")?.value ?? "";
                    udfSettingDTO.UDF3 = payload?.PreSortInfo?.extendFields?.FirstOrDefault(p => p.key == "endRdcShortDesc")?.value ?? "";
                    udfSettingDTO.UDF4 = payload?.PreSortInfo?.firstChuteShortName ?? "";
                    udfSettingDTO.UDF5 = payload?.PreSortInfo?.endChuteShortName ?? "";
                    udfSettingDTO.UDF6 = payload?.PreSortInfo?.extendFields?.FirstOrDefault(p => p.key == "siteName")?.value ?? "";
                    udfSettingDTO.UDF7 = payload?.PreSortInfo?.aoiCommunityName ?? "";
                    udfSettingDTO.UDF8 = payload?.PreSortInfo?.extendFields?.FirstOrDefault(p => p.key == "privacyMobile")?.value ?? "";
                }
            }
            return result;
        }
        /// <summary>
        /// Puts the current udfSettingDTO on the base response, which may be null if no parse has
        /// succeeded yet.
        /// </summary>
        protected override CommonDTO.CarrierInterfaceResponse BuildResponse(string wayBill)
        {
            CommonDTO.CarrierInterfaceResponse response = base.BuildResponse(wayBill);
            response.UdfSetingDto = udfSettingDTO;
            return response;
        }
        #endregion
        /// <summary>
        /// The string to sign is the request data with the app secret appended and no separator.
        /// </summary>
        protected override string GetOriginalSignStr(Args args)
        {
            return args.Data + args.Common.AppSecret;
        }

        protected override void InitSign(IEncrypt encrypt, IEncode encode)
        {
            // The direct cast throws InvalidCastException if the base passes an encoder that is
            // not a HexEncode.
            var encodeX = (HexEncode)encode;

            encodeX.Type = HexType.X;
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of data plus secret with MD5 and returns the 16-byte digest as
        /// Base64. It does not use the encoder set up in InitSign.
        /// </summary>
        protected override string MakeSign()
        {
            string orignalSignStr = GetOriginalSignStr(args);

            // Logs only the data, not the signed string that carries the secret.
            LogEx.LogInfo("获取运单签名原报文:" + args.Data);

            System.Security.Cryptography.MD5 MD5 = System.Security.Cryptography.MD5.Create();
            byte[] bytes = Encoding.GetEncoding("UTF-8").GetBytes(orignalSignStr);

            return System.Convert.ToBase64String(MD5.ComputeHash(bytes));
        }

        protected override CommonEnum.WaybillPrintType PrintType
        {
            get { return CommonEnum.WaybillPrintType.ExpressBillWillPrint; }
        }

        #region 返回类型
        /// <summary>
        /// 菜鸟接口返回
        /// </summary>
        public  class CaiNiaoExpressResponse
        {
            public bool success { get; set; }
            public string storeOrderCode { get; set; }
            public string errorCode { get; set; }
            public string errorMsg { get; set; }
            public PreSortInfo PreSortInfo { get; set; }
            public List<waybillNoInfoList> waybillNoInfoList { get; set; }
        }

        public class extendFields
        {
            public string key { get; set; }
            public string value { get; set; }
        }

        public class PreSortInfo
        {
            public string aoiCommunityName { get; set; }
            public string carrierCode { get; set; }
            public string cityShortCode { get; set; }
            public string cpShortCode { get; set; }
            public string deliveryOrder { get; set; }
            public string endChuteShortName { get; set; }
            public string endRdcShortName { get; set; }
            public string firstChuteShortName { get; set; }
            public string firstRdcShortName { get; set; }
            public string preSortCoordinate { get; set; }
            public string preSortType { get; set; }
            public string routePath { get; set; }
            public string siteCode { get; set; }
            public int siteId { get; set; }
            public string siteShortCode { get; set; }
            public string siteAreaCode { get; set; }
            public int cityAreaId { get; set; }
            public List<extendFields> extendFields { get; set; }
        }

        public class waybillNoInfoList
        {
            public string objectId { get; set; }
            public string waybillNo { get; set; }
        }

        #endregion
    }
}
