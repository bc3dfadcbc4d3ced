namespace SCM.WMS7.DTO.Log
{
    public static class UFIDAActive
    {
    }
}
