using System;
namespace SCM.WMS7.DTO.Edit
{
    public class InvCountPlanEditDTO
    {
        public DateTime? EFFECTIVE_DATE { get; set; }
        public DateTime? EXPIRE_DATE { get; set; }
        public string INV_COUNT_PLAN_ID { get; set; }
        public string ORDER_CONSTRAINT_ID { get; set; }
        public List<ConstraintsDetailEditDTO> OrderConstraintDetails { get; set; }
        public string PERIOD_SETTING_ID { get; set; }
        public PeriodSettingEditDTO PeriodSettingEditDTO { get; set; }
        public int STATUS { get; set; }
    }
}
