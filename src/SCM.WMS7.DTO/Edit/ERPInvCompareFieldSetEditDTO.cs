/*
 * Pairs an ERP_COMPARE_FIELD with a WMS_COMPARE_FIELD and carries WMS_INV_CONSTRAINT_ID beside a
 * constraint detail list that is null until assigned.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class ERPInvCompareFieldSetEditDTO
    {
        public string ERP_COMPARE_FIELD { get; set; }
        public List<ConstraintsDetailEditDTO> WMSInvConstraintDetails { get; set; }
        public string WMS_COMPARE_FIELD { get; set; }
        public string WMS_INV_CONSTRAINT_ID { get; set; }
    }
}
