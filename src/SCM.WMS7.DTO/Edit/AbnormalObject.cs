/*
 * Holds the Customer and Owner constants, each equal to its own name as text.
 */
namespace SCM.WMS7.DTO.Edit
{
    public static class AbnormalObject
    {
        public const string Customer = "Customer";
        public const string Owner = "Owner";
    }
}
