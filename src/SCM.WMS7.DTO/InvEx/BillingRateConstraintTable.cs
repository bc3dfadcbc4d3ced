/*
 * Pairs a constraint table with the kind of constraint it applies to.
 */
namespace SCM.WMS7.DTO.InvEx
{
    public class BillingRateConstraintTable
    {
        public BillingRateConstraintType ConstraintType { get; set; }
        public ConstraintTable Table { get; set; }
    }
}
