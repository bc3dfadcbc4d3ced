/*
 * Attribute carrying a MappingName; with no AttributeUsage declared, it can mark any target, at
 * most once each.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Attributes
{
    public class NamedMappingAttribute : System.Attribute
    {
        public string MappingName { get; set; }
    }
}
