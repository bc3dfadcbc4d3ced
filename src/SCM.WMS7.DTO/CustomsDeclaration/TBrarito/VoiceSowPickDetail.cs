namespace SCM.WMS7.DTO.CustomsDeclaration.TBrarito
{
    public class VoiceSowPickDetail
    {
    }
}
