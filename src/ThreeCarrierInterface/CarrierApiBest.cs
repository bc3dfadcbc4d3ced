/*
 * Builds signed requests for two carrier waybill services and turns their JSON replies into Result
 * objects, on top of the ThreeCarrierInterfaceAPIProxy base. CarrierApi_BestAbstrator fixes the
 * shared request shape. CreateCommonArgs supplies a BestCommonArgs holding PartnerID and
 * PartnerKey, GetOriginalSignStr forms the text to sign from the business data and the key, and
 * BuilderBodyParam packs partner ID, service type, sign and data into four fields. The two
 * concrete classes differ only in their ServiceType string and in where ParseWebResponse finds the
 * waybill number in the reply. Each parse overwrites the instance's res field, so an instance
 * keeps only its most recent reply.
 */
using SCM.WMS7.Proxy.ApiClientEx;
using System.Collections.Generic;
using SCM.Contract.WMS7;
using SCM.WMS7.DTO;
using SCM.WMS7.Service.ThreeCarrierInterface.Sign.Encode;
using SCM.WMS7.Service.ThreeCarrierInterface.Sign.Encrypt;
using SCM.WMS7.Service.ThreeCarrierInterface.TS;
using System;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.JsonEx;

namespace SCM.WMS7.Service.ThreeCarrierInterface
{
    /// <summary>
    /// 百世
    /// </summary>
    public abstract class CarrierApi_BestAbstrator : ThreeCarrierInterfaceAPIProxy
    {
        /// <summary>
        /// Carries the two partner credentials. BuilderBodyParam and GetOriginalSignStr both cast
        /// args.Common to this type, so args.Common must be an object of this type, such as the one
        /// CreateCommonArgs returns, or the cast throws InvalidCastException.
        /// </summary>
        protected class BestCommonArgs : CommonArgs
        {
            /// <summary>
            /// Sent unchanged as the partnerID field of every request.
            /// </summary>
            public string PartnerID { get; set; }

            /// <summary>
            /// Used only as the suffix of the text to sign; it is never placed in the request body
            /// itself.
            /// </summary>
            public string PartnerKey { get; set; }
        }

        public CarrierApi_BestAbstrator(IWmsWorkContext unity) : base(unity)
        {

        }

        /// <summary>
        /// MD5 is paired with Hex encoding. InitSign below casts the encoder it receives to
        /// HexEncode, so it depends on the encoder matching this Hex choice.
        /// </summary>
        protected override EncryptType EncryptType => EncryptType.MD5;

        protected override EncodeType EncodeType => EncodeType.Hex;

        /// <summary>
        /// Returns true for this carrier. TSType below throws NotImplementedException when read, so
        /// it must not be read while this stays true.
        /// </summary>
        protected override bool IsIgnoreTS => true;

        protected override TSType TSType => throw new NotImplementedException("TSType");

        /// <summary>
        /// Becomes the serviceType field. Each subclass supplies the code of the waybill service it
        /// calls, and that code is what tells the two request kinds apart.
        /// </summary>
        protected abstract string ServiceType { get; }

        public override void Print() => throw new NotImplementedException();

        /// <summary>
        /// Sets the hex encoder to the x2 form. The cast throws InvalidCastException if the encoder
        /// passed in is not a HexEncode.
        /// </summary>
        protected override void InitSign(IEncrypt encrypt, IEncode encode)
        {
           ((HexEncode)encode).Type = HexType.x2;
        }

        /// <summary>
        /// Returning BestCommonArgs here is what lets the casts in BuilderBodyParam and
        /// GetOriginalSignStr succeed for arguments created through this method.
        /// </summary>
        protected override CommonArgs CreateCommonArgs() => new BestCommonArgs();

        /// <summary>
        /// Reads args.Sign as an already computed value, so the sign must be set on args before
        /// this runs or the sign field is sent as null. The four keys are the field names of the
        /// request, and their exact casing is part of the format.
        /// </summary>
        protected override Dictionary<string, string> BuilderBodyParam(Args args)
        {
            var common = (BestCommonArgs)args.Common;

            // Null values, such as an unset PartnerID, become null entries in the dictionary
            // rather than being left out.
            var dic = new Dictionary<string, string>() {
                    { "partnerID", common.PartnerID },
                    { "serviceType", ServiceType },
                    { "sign", args.Sign },
                    { "bizData", args.Data }
            };
            return dic;
        }

        /// <summary>
        /// Appends the key straight after the data with no separator. For example, data {"a":1} and
        /// PartnerKey k1 give {"a":1}k1 as the original sign string. Any change to the data after
        /// this point would make the sign disagree with the bizData field.
        /// </summary>
        protected override string GetOriginalSignStr(Args args)
        {
            var common = (BestCommonArgs)args.Common;
            return $"{args.Data}{common.PartnerKey}";
        }
    }

    /// <summary>
    /// 标准快递
    /// </summary>
    public class CarrierApi_BestKD : CarrierApi_BestAbstrator
    {
        protected class BestKDCommonArgs : CommonArgs
        {
            public string PartnerID { get; set; }

            public string PartnerKey { get; set; }
        }

        /// <summary>
        /// Holds the last reply parsed by ParseWebResponse and is replaced on every call.
        /// Concurrent calls on one instance write to the same field.
        /// </summary>
        private Response res;

        public CarrierApi_BestKD(IWmsWorkContext unity) : base(unity)
        {

        }

        /// <summary>
        /// Service code for the standard express waybill request, sent as serviceType.
        /// </summary>
        protected override string ServiceType => "KD_WAYBILL_APPLY_NOTIFY";

        /// <summary>
        /// Maps the reply to a Result: flag takes the carrier's result, data takes the first
        /// detail's mailNo, and msg joins the error fields.
        /// </summary>
        protected override Result<string> ParseWebResponse(string response)
        {
            res = JsonConvert.DeserializeObject<Response>(response);
            // A missing or empty detail list gives null data instead of an index error, while flag
            // still reports the carrier's result, so a true flag with null data is possible.
            var hasDetail = res.EDIPrintDetailList != null && res.EDIPrintDetailList.Count > 0;
            // The message joins errorCode, a comma, errorDescription and the boolean with no
            // further separator. For example, E01, bad and false give "E01,badFalse", and a
            // success with empty error fields gives ",True".
            return new Result<string>()
            {
                flag = res.result,
                data = hasDetail ? res.EDIPrintDetailList[0].mailNo : null,
                msg = $"{res.errorCode},{res.errorDescription}{res.result}"
            };
        }

        /// <summary>
        /// Reply shape for the standard express service. Here EDIPrintDetailList is a JSON array
        /// directly under the root object.
        /// </summary>
        class Response
        {
            public string errorCode { get; set; }
            public string errorDescription { get; set; }
            public string reason { get; set; }
            /// <summary>
            /// Copied unchanged into Result.flag. A reply without this key leaves it at the bool
            /// default of false.
            /// </summary>
            public bool result { get; set; }
            public List<EDIPrintDetailList> EDIPrintDetailList { get; set; }
        }

        /// <summary>
        /// One element per waybill in the reply. Only mailNo is read by ParseWebResponse; the other
        /// properties are filled only from what the reply contains.
        /// </summary>
        public class EDIPrintDetailList
        {
            /// <summary>
            /// 备注(打印面单的备注，最长22个字。如货物短少等)
            /// </summary>
            public string remark1 { get; set; }
            /// <summary>
            /// 备注1(打印面单的备注，最长100个字。如:货物短少等)
            /// </summary>
            public string remark2 { get; set; }
            /// <summary>
            /// 备注2(打印面单的备注，最长100个字。如:货物短少等)
            /// </summary>
            public string remark3 { get; set; }
            /// <summary>
            /// 时限类型(面单的时效类型，如次晨达，当日达):99:无时效
            /// </summary>
            public string udf1 { get; set; }
            /// <summary>
            /// 波次号(打印分拣码的第一列，采用两行显示。仅打印中转按道口分货码有效，如无使用需求，无需填写)
            /// </summary>
            public string udf2 { get; set; }
            /// <summary>
            /// 打印面单需要(普通件，代收货款，集中式代收，统一托寄物，有保价时打印)
            /// </summary>
            public string udf3 { get; set; }
            /// <summary>
            /// 业务类型需要(如同城配，国际件等),中文
            /// </summary>
            public string udf4 { get; set; }
            /// <summary>
            /// 商品重量(有针对性打印，如无特殊需求不填写) 给购方用
            /// </summary>
            public string udf5 { get; set; }
            /// <summary>
            /// 实际重量(有针对性打印，如无特殊需求不填写) 给站点称重使用
            /// </summary>
            public string udf6 { get; set; }
            /// <summary>
            /// 飞机路线(如中转线路，航线等)
            /// </summary>
            public string udf7 { get; set; }
            /// <summary>
            /// 派件员(如无特殊需求，请勿填写)
            /// </summary>
            public string udf8 { get; set; }
            /// <summary>
            /// 运单号(必填)
            /// </summary>
            public string mailNo { get; set; }
            /// <summary>
            /// 目的标记(打印在面单目的四字码区域，通常为第三段码，老的前端收件员根据此字段取目的网点。新的分拣系统根据此字段做波次，如无使用需强烈特殊需求，无需填写)
            /// </summary>
            public string markDestination { get; set; }
            /// <summary>
            /// 分拣网点名称(打印在面单的收方网点上，如无使用需求，无需填写)
            /// </summary>
            public string sortingSiteName { get; set; }
            /// <summary>
            /// 分拣网点编号(如无使用需求，无需填写)
            /// </summary>
            public string sortingSiteCode { get; set; }
            /// <summary>
            /// 按道口分货码(如无使用需求，无需填写)
            /// </summary>
            public string sortingCode { get; set; }
            /// <summary>
            /// 包号(拆包后标记序号，如无使用需求，无需填写)
            /// </summary>
            public string pkgCode { get; set; }
            /// <summary>
            /// 面单提供商网点(速运正向为产生运单的网点，速运逆向为揽件网点,其他正逆向为空)
            /// </summary>
            public string billProvideSiteName { get; set; }
            /// <summary>
            /// 面单提供商网点(速运正向为产生运单的网点，速运逆向为揽件网点,其他正逆向为空)
            /// </summary>
            public string billProvideSiteCode { get; set; }
            /// <summary>
            /// 发件人姓名(必填)
            /// </summary>
            public string sendMan { get; set; }
            /// <summary>
            /// 代收货款金额(当发件人姓名点击代收货款时必填)
            /// </summary>
            public double? codMoney { get; set; }
            /// <summary>
            /// 发件人手机(如发件人电话不填，则必填)
            /// </summary>
            public string sendManPhone { get; set; }
            /// <summary>
            /// 发件人地址(必填)
            /// </summary>
            public string sendManAddress { get; set; }
            /// <summary>
            /// 发件邮编(建议填写，当覆盖内部数据库时必填)
            /// </summary>
            public string sendPostcode { get; set; }
            /// <summary>
            /// 发件省份(当发件人地址与省市区任何一项不一致时,为保证数据准确性，建议填写)
            /// </summary>
            public string sendProvince { get; set; }
            /// <summary>
            /// 发件城市(当发件人地址与省市区任何一项不一致时,为保证数据准确性，建议填写)
            /// </summary>
            public string sendCity { get; set; }
            /// <summary>
            /// 发件区县(当发件人地址与省市区任何一项不一致时,为保证数据准确性，建议填写)
            /// </summary>
            public string sendCounty { get; set; }
            /// <summary>
            /// 收件人姓名(必填)
            /// </summary>
            public string receiveMan { get; set; }
            /// <summary>
            /// 收件人手机(如收件电话不填，则必填)
            /// </summary>
            public string receiveManPhone { get; set; }
            /// <summary>
            /// 收件人地址(必填)
            /// </summary>
            public string receiveManAddress { get; set; }
            /// <summary>
            /// 收件人邮编(当覆盖内部数据库时必填)
            /// </summary>
            public string receivePostcode { get; set; }
            /// <summary>
            /// 收件人省份(当收件人地址与省市区任何一项不一致时,为保证数据准确性，建议填写)
            /// </summary>
            public string receiveProvince { get; set; }
            /// <summary>
            /// 收件人城市(当收件人地址与省市区任何一项不一致时,为保证数据准确性，建议填写)
            /// </summary>
            public string receiveCity { get; set; }
            /// <summary>
            /// 收件人区县(当收件人地址与省市区任何一项不一致时,为保证数据准确性，建议填写)
            /// </summary>
            public string receiveCounty { get; set; }
            /// <summary>
            /// 运单接收系统流水号(百世生成的流水号，运单的唯一ID)
            /// </summary>
            public string txLogisticID { get; set; }
            /// <summary>
            /// 物品信息(如为散字符需求，物品信息请勿使用/等易造成混淆的字符)
            /// </summary>
            public string itemName { get; set; }
            /// <summary>
            /// 物品重量(物品数据无使用需求 , 可不填)
            /// </summary>
            public double? itemWeight { get; set; }
            /// <summary>
            /// 物品数量(物品数据无使用需求 , 可不填)
            /// </summary>
            public long? itemCount { get; set; }
            /// <summary>
            /// 寄件备注(如有个性包装要求，请备注信息 请同步给二级网点人员)
            /// </summary>
            public string remark { get; set; }
        }
    }

    /// <summary>
    /// 跨越
    /// </summary>
    public class CarrierApi_BestKY : CarrierApi_BestAbstrator
    {
        /// <summary>
        /// Holds the last parsed KY reply, replaced on each call in the same way as the standard
        /// express class.
        /// </summary>
        private Response res;

        public CarrierApi_BestKY(IWmsWorkContext unity) : base(unity)
        {

        }

        /// <summary>
        /// Service code for the KY waybill request, sent as serviceType.
        /// </summary>
        protected override string ServiceType => "KY_WAYBILL_APPLY_NOTIFY";

        /// <summary>
        /// Builds the same kind of Result as the standard express class. The waybill number comes
        /// from parentWaybillCode inside a nested list instead of from a flat array.
        /// </summary>
        protected override Result<string> ParseWebResponse(string response)
        {
            res = JsonConvert.DeserializeObject<Response>(response);
            // The ?. operator covers a reply that lacks the EDIPrintDetailList wrapper object. The
            // list inside it may still be null or empty, and the next line checks both.
            var details = res.EDIPrintDetailList?.EDIPrintDetail;
            var hasDetail = details != null && details.Count > 0;
            // With one detail whose parentWaybillCode is P100, data is P100. Sub-waybill codes
            // under subWaybillInfoList are not returned, so only the main number reaches the
            // caller.
            return new Result<string>()
            {
                flag = res.result,
                data = hasDetail ? details[0].parentWaybillCode : null,
                msg = $"{res.errorCode},{res.errorDescription}{res.result}"
            };
        }

        /// <summary>
        /// Unlike the standard express reply, EDIPrintDetailList here is an object wrapping an
        /// EDIPrintDetail array, and this class models that extra level.
        /// </summary>
        class Response
        {
            public string errorCode { get; set; }
            public string errorDescription { get; set; }
            public string reason { get; set; }
            public bool result { get; set; }
            public EDIPrintDetailList EDIPrintDetailList { get; set; }
        }
        /// <summary>
        /// Wrapper level that matches the reply's nesting. Its property name must equal the JSON
        /// key for the list to be filled on deserialization.
        /// </summary>
        class EDIPrintDetailList
        {
            public List<EDIPrintDetail> EDIPrintDetail { get; set; }
        }
        class EDIPrintDetail
        {
            public string txLogisticId { get; set; }
            /// <summary>
            /// The main waybill number that ParseWebResponse returns as Result.data.
            /// </summary>
            public string parentWaybillCode { get; set; }
            /// <summary>
            /// 分单打印信息
            /// </summary>
            public SubWaybillInfoList subWaybillInfoList { get; set; }
            /// <summary>
            /// 发件网点
            /// </summary>
            public string sendSiteName { get; set; }
            /// <summary>
            /// 发件所属上级
            /// </summary>
            public string sendParentName { get; set; }
            /// <summary>
            /// 目的地网点(打印面单目的网点)
            /// </summary>
            public string dispSiteName { get; set; }
            /// <summary>
            /// 目的地所属上级
            /// </summary>
            public string dispParentName { get; set; }
            /// <summary>
            /// 配载
            /// </summary>
            public string routingInfo { get; set; }
            /// <summary>
            /// 产品标记(跨越运单必须有跨越产品标记)
            /// </summary>
            public string productTag { get; set; }
            /// <summary>
            /// 验单码
            /// </summary>
            public string checkOrderNumber { get; set; }
            /// <summary>
            /// 备注(打印面单的备注，最长22个字。如货物短少等)
            /// </summary>
            public string remark { get; set; }
            /// <summary>
            /// 备注(打印面单的备注，最长100个字。如:货物短少等)
            /// </summary>
            public string remark1 { get; set; }
            /// <summary>
            /// 备注1(打印面单的备注，最长100个字。如:货物短少等)
            /// </summary>
            public string remark2 { get; set; }
            /// <summary>
            /// 备注2(打印面单的备注，最长100个字。如:货物短少等)
            /// </summary>
            public string remark3 { get; set; }
            /// <summary>
            /// 时限类型(面单的时效类型，如次晨达，当日达)
            /// </summary>
            public string udf1 { get; set; }
            /// <summary>
            /// 波次号(打印分拣码的第一列，采用两行显示。仅打印中转按道口分货码有效，如无使用需求，无需填写)
            /// </summary>
            public string udf2 { get; set; }
            /// <summary>
            /// 打印面单需要(普通件，代收货款，集中式代收，统一托寄物，有保价时打印)
            /// </summary>
            public string udf3 { get; set; }
            /// <summary>
            /// 业务类型需要(如同城配，国际件等)
            /// </summary>
            public string udf4 { get; set; }
            /// <summary>
            /// 商品重量有针对性打印，如无特殊需求不填写) 给购方用
            /// </summary>
            public string udf5 { get; set; }
            /// <summary>
            /// 实际重量(有针对性打印，如无特殊需求不填写) 给站点称重使用
            /// </summary>
            public string udf6 { get; set; }
            /// <summary>
            /// 飞机路线(如中转线路，航线等)
            /// </summary>
            public string udf7 { get; set; }
            /// <summary>
            /// 派件员(如无特殊需求，请勿填写)
            /// </summary>
            public string udf8 { get; set; }
        }

        /// <summary>
        /// A further wrapper object, following the same pattern as EDIPrintDetailList, around the
        /// per-piece sub-waybill entries of one detail.
        /// </summary>
        class SubWaybillInfoList
        {
            public List<SubWaybillInfo> subWaybillInfo { get; set; }
        }

        /// <summary>
        /// One piece of a multi-piece shipment under a main waybill. Nothing in this class reads it
        /// after deserialization.
        /// </summary>
        class SubWaybillInfo
        {
            /// <summary>
            /// 主单号+分单号(运单号)
            /// </summary>
            public string subCode { get; set; }
            /// <summary>
            /// 主单号+分单号 (条形码打印)
            /// </summary>
            public string subCodePrintCode { get; set; }
            /// <summary>
            /// 件号(必填)
            /// </summary>
            public long? serialNumber { get; set; }
            /// <summary>
            /// 子单件的序列号 (PDA扫描写入)
            /// </summary>
            public string packageId { get; set; }
        }
    }
}
