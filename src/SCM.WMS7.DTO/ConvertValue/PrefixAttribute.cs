/*
 * A plain class holding one settable Prefix string and nothing else.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.ConvertValue
{
    public class PrefixAttribute
    {
        public string Prefix { get; set; }
    }
}
