namespace SCM.WMS7.DTO.Query.IXROLIX
{
    public static class BizParameterKey
    {
    }
}
