/*
 * All fields are strings except the int sort, which defaults to 0, so the three dates stay as
 * unparsed text.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Common
{
    public class StrongStatusBarParaDTO
    {
        public string by { get; set; }
        public string date { get; set; }
        public string showenddate { get; set; }
        public string showstartdate { get; set; }
        public int sort { get; set; }
        public string status { get; set; }
    }
}
