/*
 * Delete input: a GUID string plus IS_CHILD_CASE_ID, which is also a string.
 */
namespace SCM.WMS7.DTO.CustomsDeclaration.LORROVEX
{
    public class DeleteTallyPackingDTO
    {
        public string GUID { get; set; }
        public string IS_CHILD_CASE_ID { get; set; }
    }
}
