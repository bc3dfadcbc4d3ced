using SCM.WMS7.DTO.Edit;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Enum.WorkBench
{
    public class SortingPickChooseModel
    {
        public static ShippingOrderEditDTO Order { get; set; }
        public static string PickAndSowing { get; set; }
        public static string PickOnly { get; set; }
        public static string PickThenSowing { get; set; }
    }
}
