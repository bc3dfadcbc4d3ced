/*
 * Request and reply shapes for JD printing. ConvertOtherPrintInfo reads JDPrintRequest items from
 * args.Data and stamps each one with a new objectId. Print deserializes JDPrintReponse and keeps
 * only the first prePrintData's perPrintData.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.ThreeCarrierInterface
{
    public class JDPrintRequest
    {
        /// <summary>
        /// 商家编码
        /// </summary>
        public string cpCode { get; set; }
        /// <summary>
        /// 客户编码，京东提供
        /// </summary>
        public string pin { get; set; }

        public List<EwPrintDataInfosItem> wayBillInfos { get; set; }

        public Dictionary<string,string> parameters { get; set; }
        /// <summary>
        /// 请求标识
        /// </summary>
        public string objectId { get; set; }
    }

    public class JDPrintReponse
    {
        public string code { get; set; }

        public string message { get; set; }

        public string objectId { get; set; }

        public List<prePrintData> prePrintDatas { get; set; }
    }

    public class prePrintData
    {
        public string code { get; set; }

        public string msg { get; set; }

        /// <summary>
        /// Print copies this value from the first entry into resResponse.PrintInfo.
        /// </summary>
        public string perPrintData { get; set; }

        public string wayBillNo { get; set; }
    }
}
