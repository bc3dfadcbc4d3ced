/*
 * Declares the static class Invs, which has no members.
 */
namespace SCM.WMS7.DTO.PO
{
    public static class Invs
    {
    }
}
