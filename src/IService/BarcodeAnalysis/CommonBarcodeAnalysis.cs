/*
 * Plain data holders. CodeData groups a code with a warehouse ID and a type. ReponseCodeData
 * groups owner, SKU, lot, produce and expiry dates, type and factory number. FACTORY_NO is the
 * only property declared without a nullable marker.
 */
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using System;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.CommonModels;
using Newtonsoft.Json;
using Microsoft.AspNetCore.Http;

namespace SCM.WMS7.Service.IService.BarcodeAnalysis
{
    public class CodeData
    {
        public string? CODE { get; set; }
        public string? WH_ID { get; set; }
        public string? TYPE { get; set; }
    }
    public class ReponseCodeData
    {
        public string? OWNER_ID { get; set; }
        public string? SKU_ID { get; set; }
        public string? LOT { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public DateTime? EXPIRE_DATE { get; set; }
        public string? TYPE { get; set; }
        public string FACTORY_NO { get; set; }
    }
}
