namespace SCM.WMS7.DTO.CustomsDeclaration.Ixnorex
{
    public class WavePickInfo
    {
    }
}
