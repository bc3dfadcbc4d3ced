namespace SCM.WMS7.DTO.CustomsDeclaration.QUARETOR
{
    public class OutReviewDiseaseUpInfo
    {
    }
}
