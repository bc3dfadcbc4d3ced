namespace SCM.WMS7.DTO.CustomsDeclaration.JALDAREN
{
    public class JALDARENWaveSortDTO
    {
    }
}
