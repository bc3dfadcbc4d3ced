namespace SCM.WMS7.DTO.Contract
{
    public static class WorkCtx
    {
    }
}
