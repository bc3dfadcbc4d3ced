/*
 * One filter term in OpenApiQueryModel: a field name, an OpenApiQueryMethod and an untyped object
 * value.
 */
using SCM.WMS7.DTO.Enum;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.LORROVEX
{
    public class OpenApiConditionItem
    {
        public string field { get; set; }
        public OpenApiQueryMethod method { get; set; }
        public object value { get; set; }
    }
}
