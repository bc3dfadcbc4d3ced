/*
 * Pairs an action string with a UdfButtonEditDTO from the configuration DTOs.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.DBill
{
    public class UdfButtonEditDTOEx
    {
        public string Action { get; set; }
        public global::SCM.Configration.DTO.Udf.UdfButtonEditDTO UdfButtonEditDto { get; set; }
    }
}
