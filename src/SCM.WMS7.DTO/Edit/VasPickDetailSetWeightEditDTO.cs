/*
 * Weight data for one VAS pick line, named by GUID and VAS_ORDER_ID, with PICK_FROM_LPN and
 * PICK_TO_LPN. Every number is nullable, so any of them may arrive as null.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class VasPickDetailSetWeightEditDTO
    {
        public decimal? ACTUAL_WEIGHT_QTY { get; set; }
        public decimal? AVAILABLE_PICK_QTY { get; set; }
        public decimal? EA_WEIGHT { get; set; }
        public string GUID { get; set; }
        public string PICK_FROM_LPN { get; set; }
        public string PICK_TO_LPN { get; set; }
        public decimal? PICK_WEIGHT { get; set; }
        public string VAS_ORDER_ID { get; set; }
    }
}
