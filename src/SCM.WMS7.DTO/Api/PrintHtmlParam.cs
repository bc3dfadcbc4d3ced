/*
 * Holds a double count and a text needChild value, with no behaviour.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class PrintHtmlParam
    {
        public double count { get; set; }
        public string needChild { get; set; }
    }
}
