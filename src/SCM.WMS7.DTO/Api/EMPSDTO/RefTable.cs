/*
 * Defines one reference table name constant whose value equals its identifier.
 */
namespace SCM.WMS7.DTO.Api.EMPSDTO
{
    public static class RefTable
    {
        public const string TRANSFER_PICK_DETAIL = "TRANSFER_PICK_DETAIL";
    }
}
