/*
 * Nine dimensions numbered 0 to 8: prefixed forms 0 to 2, Wave/Customer/Order 3 to 5, non-Latin
 * forms 6 to 8.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum LocConvergeAssignDimension
    {
        LOC_CONVERGE_ASSIGN_DIMENSION_CUSTOMER,
        LOC_CONVERGE_ASSIGN_DIMENSION_WAVE,
        LOC_CONVERGE_ASSIGN_DIMENSION_ORDER,
        Wave,
        Customer,
        Order,
        波次单,
        订单,
        客户,
    }
}
