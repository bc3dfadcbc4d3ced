/*
 * Configures the shared print proxy for an account-based waybill service. The constructor fixes
 * the create and print method names, and the property overrides pick MD5 signing, hex encoding and
 * a timestamp. For both calls the body holds method, app_id, ts, sign and data. The signed text is
 * AppId, the method name, TS and AppKey joined with no separator. ParseWebResponse keeps the
 * parsed reply so ResponseData can expose its data block afterwards.
 */
using SCM.WMS7.Proxy.ApiClientEx;
using System.Collections.Generic;
using Quantum.Framework;
using SCM.WMS7.DTO;
using SCM.WMS7.Service.ThreeCarrierInterface.Sign.Encode;
using SCM.WMS7.Service.ThreeCarrierInterface.Sign.Encrypt;
using SCM.WMS7.Service.ThreeCarrierInterface.TS;
using EncodeType = SCM.WMS7.Service.ThreeCarrierInterface.Sign.Encode.EncodeType;
using EncryptType = SCM.WMS7.Service.ThreeCarrierInterface.Sign.Encrypt.EncryptType;

namespace SCM.WMS7.Service.ThreeCarrierInterface
{
    public class CarrierApi_KOP : ThreeCarrierInterfaceAPIPrintProxy
    {
        /// <summary>
        /// Method names sent in the body and mixed into the signature: the create call uses method
        /// and the print call uses printMethod.
        /// </summary>
        private readonly string method;
        private readonly string printMethod;
        /// <summary>
        /// Last parsed reply; ResponseData stays null until ParseWebResponse has run.
        /// </summary>
        private Response res;

        public override object ResponseData => this.res?.data;

        public CarrierApi_KOP(IWmsWorkContext unity) : base(unity)
        {
            this.method = "account.waybill.get";
            this.printMethod = "cloud.print.waybill";
        }

        protected override EncryptType EncryptType => EncryptType.MD5;

        protected override EncodeType EncodeType => EncodeType.Hex;

        protected override TSType TSType => TSType.TimeStamp;

        /// <summary>
        /// The cast expects the encoder passed in to be a HexEncode, matching EncodeType.Hex above.
        /// Any other encoder would throw InvalidCastException here, before HexType.x2 is set.
        /// </summary>
        protected override void InitSign(IEncrypt encrypt, IEncode encode)
        {
            ((HexEncode)encode).Type = HexType.x2;
        }
        
        /// <summary>
        /// Returns a KOPCommonArgs, which adds AgentId and PrintType to the common arguments.
        /// </summary>
        protected override ThreeCarrierInterfaceAPIProxy.CommonArgs CreateCommonArgs()
        {
            return new KOPCommonArgs();
        }

        protected override Dictionary<string, string> BuilderBodyParam(ThreeCarrierInterfaceAPIProxy.Args args)
        {
            return new Dictionary<string, string>
            {
                {"method", this.method},
                {"app_id", args.Common.AppId},
                {"ts", args.TS},
                {"sign", args.Sign},
                {"data", args.Data},
            };
        }

        protected override Dictionary<string, string> BuilderPrintBodyParam(ThreeCarrierInterfaceAPIProxy.Args args)
        {
            return new Dictionary<string, string>
            {
                {"method", this.printMethod},
                {"app_id", args.Common.AppId},
                {"ts", args.TS},
                {"sign", args.Sign},
                {"data", args.Data},
            };
        }

        /// <summary>
        /// Example: AppId "A1", TS "1700000000" and AppKey "K" give
        /// "A1cloud.print.waybill1700000000K" before hashing. GetOriginalSignStr differs only in
        /// using method instead of printMethod.
        /// </summary>
        protected override string GetOriginalPrintSignStr(ThreeCarrierInterfaceAPIProxy.Args args)
        {
            return args.Common.AppId + this.printMethod + args.TS + args.Common.AppKey;
        }

        protected override string GetOriginalSignStr(ThreeCarrierInterfaceAPIProxy.Args args)
        {
            return args.Common.AppId + this.method + args.TS + args.Common.AppKey;
        }

        /// <summary>
        /// Success means code 0 and nothing else. msg prefers data.reason and falls back to the
        /// top-level msg, and waybill_no becomes the Result data.
        /// </summary>
        protected override Result<string> ParseWebResponse(string response)
        {
            this.res = Quantum.FrameWorkCore.JsonEx.JsonConvert.DeserializeObject<Response>(response);
            return new Result<string>
            {
                flag = this.res.code == 0,
                data = this.res.data?.waybill_no,
                msg = this.res.data?.reason ?? this.res.msg
            };
        }

        /// <summary>
        /// Reply shape; routing_info is mapped but not read in this class.
        /// </summary>
        private class Response
        {
            public string msg { get; set; }

            public int code { get; set; }

            public ResponseDataInfo data { get; set; }
        }

        private class ResponseDataInfo
        {
            public string reason { get; set; }

            public string waybill_no { get; set; }

            public RoutingInfo routing_info { get; set; }
        }

        private class RoutingInfo
        {
            public string waybillNo { get; set; }

            public string sourceTransferCode { get; set; }

            public string sourceCityCode { get; set; }

            public string sourceDeptCode { get; set; }

            public string sourceTeamCode { get; set; }

            public string destCityCode { get; set; }

            public string destDeptCode { get; set; }

            public string destTeamCode { get; set; }

            public string destTransferCode { get; set; }

            public string destRouteLabel { get; set; }

            public string proName { get; set; }

            public string cargoTypeCode { get; set; }

            public string limitTypeCode { get; set; }

            public string expressTypeCode { get; set; }

            public string codingMapping { get; set; }

            public string xbFlag { get; set; }

            public string printFlag { get; set; }

            public string twoDimensionCode { get; set; }

            public string proCode { get; set; }

            public string printIcon { get; set; }

            public string checkCode { get; set; }

            public string destGisDeptCode { get; set; }

            public string route_code { get; set; }

            public Consolidation consolidation { get; set; }

            public Sortation sortation { get; set; }
        }

        private class Consolidation
        {
            public string name { get; set; }

            public string code { get; set; }
        }

        private class Sortation
        {
            public string name { get; set; }
        }

        protected class KOPCommonArgs: ThreeCarrierInterfaceAPIProxy.CommonArgs
        {
            /// <summary>
            /// 账户id
            /// </summary>
            public string AgentId { get; set; }

            /// <summary>
            /// 打印类型
            /// </summary>
            public string PrintType { get; set; }
        }
    }
}
