/*
 * Declares a form key enum with the single member customer.
 */
namespace SCM.WMS7.DTO.InBound
{
    public enum FormKeys
    {
        customer,
    }
}
