/*
 * Pairs a record set line edit DTO with a string array of type info.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.DBill
{
    public class UdfRecordSetLineEditDTOEx
    {
        public string[] TypeInfo { get; set; }
        public global::SCM.Configration.DTO.Edit.UdfRecordSetLineEditDTO UdfRecordSetLineEditDto { get; set; }
    }
}
