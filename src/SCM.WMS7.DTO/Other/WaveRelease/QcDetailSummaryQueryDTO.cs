namespace SCM.WMS7.DTO.Other.WaveRelease
{
    public class QcDetailSummaryQueryDTO
    {
    }
}
