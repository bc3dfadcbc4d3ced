/*
 * A day range with IS_DELEATE flag; both dates are non-nullable, defaulting to DateTime.MinValue.
 */
using System;
namespace SCM.WMS7.DTO.Other
{
    public class InventoryHistoryBeginEndCondition
    {
        public DateTime BEGIN_INV_DAY { get; set; }
        public DateTime END_INV_DAY { get; set; }
        public string IS_DELEATE { get; set; }
    }
}
