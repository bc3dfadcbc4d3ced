/*
 * Records who picked, when, for which customer and in which unit of measure; PickedTime stays null
 * until set.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.TBrarito
{
    public class VoiceSowPickDetail
    {
        public string CustomerId { get; set; }
        public string PickedBy { get; set; }
        public DateTime? PickedTime { get; set; }
        public string UomId { get; set; }
    }
}
