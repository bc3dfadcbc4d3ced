using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Enum
{
    public class ScoringWay
    {
        public static string K直接扣分法 { get; set; }
    }
}
