// Stand-in for another system of the suite (SCM.Configration.DTO.Query), which can't be had: declared from its uses in src/.
namespace SCM.Configration.DTO.Query
{
    public class HolidayQueryDTO
    {
        public string HolidayType { get; set; }
        /// <summary>The day, as yyyy-MM-dd.</summary>
        public string HolidayDate { get; set; }
    }
}
