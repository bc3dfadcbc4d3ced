/*
 * Carries the per-SKU state of a receiving scan: the SKU, case and LPN ids, pack and unit data,
 * weights, volume, serials, a received flag and any business exception.
 */
using SCM.WMS7.DTO.Query;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class ReceivingSkuDTO
    {
        public bool AutoGenLpn { get; set; }
        public string CaseId { get; set; }
        public string EaUomId { get; set; }
        /// <summary>
        /// Holds a BusinessException as data instead of throwing it, so one result object can
        /// report a failure together with its other fields.
        /// </summary>
        public global::Quantum.FrameWorkCore.ExceptionEx.BusinessException Exception { get; set; }
        public decimal? GrossWgt { get; set; }
        public bool IsReceived { get; set; }
        public string LpnId { get; set; }
        public decimal? LpnWeight { get; set; }
        /// <summary>
        /// NetWgt is non-nullable and reads 0 on a new instance, unlike GrossWgt and LpnWeight,
        /// which stay null when unset.
        /// </summary>
        public decimal NetWgt { get; set; }
        public string PackId { get; set; }
        public decimal? PackQty { get; set; }
        public List<SerialEntity> SerialList { get; set; }
        public string SkuId { get; set; }
        public string UomId { get; set; }
        public decimal? Volume { get; set; }
    }
}
