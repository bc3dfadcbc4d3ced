/*
 * Pairs a type name with a list of UdfDisplayForQuery items.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.DBill
{
    public class UdfDisplayForQueryListEx
    {
        public List<UdfDisplayForQuery> UdfDisplayForQueryList { get; set; }
        public string typeName { get; set; }
    }
}
