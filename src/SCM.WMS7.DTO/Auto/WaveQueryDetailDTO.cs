namespace SCM.WMS7.DTO.Auto
{
    public static class WaveQueryDetailDTO
    {
    }
}
