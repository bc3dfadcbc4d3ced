// Stand-in for another system of the suite (SCM.Configration.DTO.Query), which can't be had: declared from its uses in src/.
using System;

namespace SCM.Configration.DTO.Query
{
    public class HolidayQueryDTO
    {
        public string HolidayType { get; set; }
        public DateTime? HolidayDate { get; set; }
    }
}
