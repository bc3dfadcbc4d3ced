/*
 * Holds a business-date quick-search range; null means none is chosen.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class QuickSearchUserOperationSettingDTO
    {
        public SCM.WMS7.DTO.Enum.QuickSearchDateRange? BusinessDateSearch { get; set; }
    }
}
