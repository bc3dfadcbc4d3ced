namespace SCM.WMS7.DTO.Setting
{
    public static class TallyStrategy
    {
    }
}
