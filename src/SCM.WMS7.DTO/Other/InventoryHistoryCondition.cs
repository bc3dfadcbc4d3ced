/*
 * One INV_DAY plus IS_DELEATE; INV_DAY defaults to DateTime.MinValue.
 */
using System;
namespace SCM.WMS7.DTO.Other
{
    public class InventoryHistoryCondition
    {
        public DateTime INV_DAY { get; set; }
        public string IS_DELEATE { get; set; }
    }
}
