namespace SCM.WMS7.DTO.Query.Log
{
    public static class UdfTypeName
    {
    }
}
