/*
 * Result row with lowercase names for one suggested location. It holds loc plus taskdetailid,
 * containerid, ladingsheetno, plannumber, uniquecode, biztype, qability, supply_chain and
 * melting_gas_batch, all strings.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.SolnoRen.SolnoRenExpandTask
{
    public class SuggestLocationResultDTO
    {
        public string biztype { get; set; }
        public string containerid { get; set; }
        public string ladingsheetno { get; set; }
        public string loc { get; set; }
        public string melting_gas_batch { get; set; }
        public string plannumber { get; set; }
        public string qability { get; set; }
        public string supply_chain { get; set; }
        public string taskdetailid { get; set; }
        public string uniquecode { get; set; }
    }
}
