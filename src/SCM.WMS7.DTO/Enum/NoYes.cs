/*
 * A one-member enum; Yes is 0, so default(NoYes) is Yes.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum NoYes
    {
        Yes,
    }
}
