namespace SCM.WMS7.DTO.Query.MIVETRO
{
    public class MIVETROWavePickPrintExpectPickInfoDTO
    {
    }
}
