/*
 * One named print item whose values are a list of strings, null until set.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class PrintData
    {
        public List<string> Data { get; set; }
        public string Name { get; set; }
    }
}
