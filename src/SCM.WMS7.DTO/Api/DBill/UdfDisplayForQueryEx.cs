/*
 * Holds a guid, a model type name, a query DTO type name and an integer use type.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.DBill
{
    public class UdfDisplayForQueryEx
    {
        public string guid { get; set; }
        public string modelTypeName { get; set; }
        public string queryDtoType { get; set; }
        public int useType { get; set; }
    }
}
