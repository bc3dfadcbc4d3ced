/*
 * Holds query keys for a duty record: warehouse, platform, shift, person and DUTY_DAY, which is
 * non-nullable and defaults to DateTime.MinValue.
 */
namespace SCM.WMS7.DTO.Query
{
    public class WorkDutyQueryDto
    {
        public DateTime DUTY_DAY { get; set; }
        public string PERSONNEL_ID { get; set; }
        public string PLATFORM_ID { get; set; }
        public string WH_ID { get; set; }
        public string WORK_SHIFT_ID { get; set; }
    }
}
