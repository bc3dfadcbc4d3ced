/*
 * Generic result holding a code, a message, a validity flag and a list of strings; IsValid is
 * false unless set.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Base.Output
{
    public class Output
    {
        public string Code { get; set; }
        public List<string> Data { get; set; }
        public bool IsValid { get; set; }
        public string Message { get; set; }
    }
}
