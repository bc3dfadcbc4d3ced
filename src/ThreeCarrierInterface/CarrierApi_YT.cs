/*
 * Requests a waybill number from the YT endpoint by overriding the steps of
 * ThreeCarrierInterfaceAPIPrintProxy. The overrides supply the HTTP target, the MD5 signing setup,
 * a JSON body wrapped under one postdata form key, and the parsing of the reply. ParseWebResponse
 * stores the deserialized reply in res and the shortAddress in udfSettingDTO, so ResponseData and
 * BuildResponse only see carrier data once a response has been parsed. No print request is built:
 * the print body and the print sign string are both null.
 */
using SCM.WMS7.Proxy.ApiClientEx;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Service.ThreeCarrierInterface.Sign;
using SCM.WMS7.Service.ThreeCarrierInterface.Sign.Encode;
using SCM.WMS7.Service.ThreeCarrierInterface.Sign.Encrypt;
using System;
using System.Collections.Generic;
using System.Net.Http;

namespace SCM.WMS7.Service.ThreeCarrierInterface
{
    public class CarrierApi_YT : ThreeCarrierInterfaceAPIPrintProxy
    {
        /// <summary>
        /// Fixed method name; it is part of the string signed in GetOriginalSignStr, so changing it
        /// changes every signature.
        /// </summary>
        private readonly string method;
        /// <summary>
        /// Last parsed reply, null until ParseWebResponse runs, which is why every read goes
        /// through ?.
        /// </summary>
        private YTResponse res;
        /// <summary>
        /// Created lazily, and only when a reply carries a mail number, so it stays null after
        /// failed calls.
        /// </summary>
        private UDFSettingDTO udfSettingDTO;

        public override object ResponseData
        {
            get
            {
                return res?.mailNo;
            }
        }

        public CarrierApi_YT(Quantum.Framework.IWmsWorkContext unity) : base(unity)
        {
            method = "privacy_create_adapter";
        }

        protected override Sign.Encrypt.EncryptType EncryptType => Sign.Encrypt.EncryptType.MD5;

        protected override Sign.Encode.EncodeType EncodeType => Sign.Encode.EncodeType.Hex;

        protected override TS.TSType TSType => TS.TSType.TimeStamp;

        protected override ThreeCarrierInterfaceAPIProxy.HttpBaseInfo SetHttpInfo()
        {
            // An interface with no configured URL yields an empty Url rather than null.
            return new HttpBaseInfo
            {
                Url = CarrierInterface.CARRIER_INTERFACE_URL ?? "",
                Method = HttpMethod.Post,
                ContentType = "application/json;charset=utf-8"
            };
        }

        protected override void InitSign(IEncrypt encrypt, IEncode encode)
        {
            ((HexEncode)encode).Type = HexType.x2;
        }

        protected override Dictionary<string, string> BuilderBodyParam(Args args)
        {
            var dic = new Dictionary<string, string>();
            // The already signed data travels as param next to its timestamp and sign; format is
            // always "JSON".
            var param = new YTWaybillNoRequest()
            {
                timestamp = args.TS,
                param = args.Data,
                sign = args.Sign,
                format = "JSON"
            };

            // The whole request object is serialized into the single form value postdata.
            dic.Add("postdata", Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(param));

            return dic;
        }

        /// <summary>
        /// This carrier has no cloud-print request (like CaiNiao): no print body and no print signature.
        /// </summary>
        protected override Dictionary<string, string> BuilderPrintBodyParam(Args args)
        {
            return null;
        }

        protected override string GetOriginalPrintSignStr(Args args)
        {
            return null;
        }

        protected override string GetOriginalSignStr(Args args)
        {
            // Parts are joined with no separators; for example Data "{}", Version "1" and
            // AppSecret "k" give "{}privacy_create_adapter1k".
            return args.Data + method + args.Common.Version + args.Common.AppSecret;
        }

        protected override string MakeSign()
        {
            // Reads the inherited args field rather than a parameter, so args must be set before
            // MakeSign is called.
            string data = GetOriginalSignStr(args);
            // The logged text stops before the AppSecret, so it differs from the string that is
            // actually signed.
            Quantum.FrameWorkCore.Log.LogEx.LogInfo("获取运单签名原报文:" + args.Data + method + args.Common.Version);

            // The encryptor's byte output goes through Convert.ToBase64String here, so the result
            // is Base64.
            return Convert.ToBase64String(SignBuilder.CreateEncrypt(EncryptType).Encrypt(data));
        }

        protected override Result<string> ParseWebResponse(string response)
        {
            res = Quantum.FrameWorkCore.JsonEx.JsonConvert.DeserializeObject<YTResponse>(response);

            // The short address is copied only when a mail number came back; a reply without one
            // leaves udfSettingDTO untouched.
            if(!string.IsNullOrEmpty(res?.mailNo))
            {
                if (udfSettingDTO == null)
                {
                    udfSettingDTO = new UDFSettingDTO();
                }
                udfSettingDTO.UDF1 = res?.shortAddress;
            }

            // Success depends only on a non-empty mailNo, not on the success or code fields;
            // reason is passed through as the message.
            return new Result<string>
            {
                flag = !string.IsNullOrEmpty(res?.mailNo),
                data = res?.mailNo,
                msg = res?.reason
            };
        }

        protected override CarrierInterfaceResponse BuildResponse(string wayBill)
        {
            // Always reports success for the given waybill, attaches whatever udfSettingDTO holds
            // (possibly null) and sends an empty PrintInfo.
            return new CarrierInterfaceResponse()
            {
                CarrierInterfaceId = CarrierInterface.CARRIER_INTERFACE_ID,
                WayBill = wayBill,
                UdfSetingDto = udfSettingDTO,
                PrintInfo = string.Empty,
                WayBillResult = new Result<string>
                {
                    flag = true,
                    data = wayBill
                }
            };
        }

        /// <summary>
        /// 获取运单号请求
        /// </summary>
        public class YTWaybillNoRequest
        {
            /// <summary>
            /// 接口时间（线上需时间格式）
            /// </summary>
            public string timestamp { get; set; }
            /// <summary>
            /// 请求报文
            /// </summary>
            public string param { get; set; }
            /// <summary>
            /// 签名
            /// </summary>
            public string sign { get; set; }
            /// <summary>
            /// 格式
            /// </summary>
            public string format { get; set; }
        }

        /// <summary>
        /// 获取运单号返回
        /// </summary>
        class YTResponse
        {
            /// <summary>
            /// 业务结果代码
            /// </summary>
            public string code { get; set; }
            /// <summary>
            /// 接口调用是否成功
            /// </summary>
            public bool success { get; set; }
            /// <summary>
            /// 描述
            /// </summary>
            public string reason { get; set; }
            /// <summary>
            /// 商家编码
            /// </summary>
            public string customerCode { get; set; }
            /// <summary>
            /// 物流信息
            /// </summary>
            public string logisticsNo { get; set; }
            /// <summary>
            /// 运单号
            /// </summary>
            public string mailNo { get; set; }
            /// <summary>
            /// 集包地
            /// </summary>
            public string shortAddress { get; set; }
            /// <summary>
            /// 暗码集
            /// </summary>
            public List<SecretWaybillRo> secretWaybills { get; set; }
        }

        /// <summary>
        /// 暗码集
        /// </summary>
        class SecretWaybillRo
        {
            /// <summary>
            /// 业务结果代码
            /// </summary>
            public string code { get; set; }
            /// <summary>
            /// 暗码名称
            /// </summary>
            public string name { get; set; }
            /// <summary>
            /// 暗码内容
            /// </summary>
            public string value { get; set; }
        }
    }
}
