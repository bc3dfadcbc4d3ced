/*
 * Pairs display text with an array of values for one entry of a select list.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Enum.WebWork
{
    public class SelectListDTO
    {
        public string Text { get; set; }
        public string[] Value { get; set; }
    }
}
