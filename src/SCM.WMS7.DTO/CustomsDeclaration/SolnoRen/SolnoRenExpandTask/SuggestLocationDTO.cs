/*
 * Carries two string fields, sparecol1 and sparecol2.
 */
namespace SCM.WMS7.DTO.CustomsDeclaration.SolnoRen.SolnoRenExpandTask
{
    public class SuggestLocationDTO
    {
        public string sparecol1 { get; set; }
        public string sparecol2 { get; set; }
    }
}
