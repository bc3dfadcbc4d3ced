/*
 * A constraint's id and active flag as edited.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class ConstraintEditDTO
    {
        public string CONSTRAINT_ID { get; set; }
        public string IS_ACTIVE { get; set; }
    }
}
