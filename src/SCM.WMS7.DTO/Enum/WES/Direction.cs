namespace SCM.WMS7.DTO.Enum.WES
{
    public static class Direction
    {
    }
}
