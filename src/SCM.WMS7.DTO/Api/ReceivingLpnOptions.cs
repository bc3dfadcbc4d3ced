/*
 * Holds the settings used when building lpn records during receiving, including grouping fields,
 * split and direct-create flags and a pallet quantity.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class ReceivingLpnOptions
    {
        /// <summary>
        /// Optional callback that receives an lpn model; it is null unless set, so it must be
        /// checked before it is invoked.
        /// </summary>
        public System.Action<global::SCM.WMS7.Model.Models.lpn> CustomizedFunc { get; set; }
        public List<string> GroupLotFields { get; set; }
        public bool IsDirectCreate { get; set; }
        public bool IsSplit { get; set; }
        public decimal PalletQty { get; set; }
    }
}
