namespace SCM.WMS7.DTO.Feedback
{
    public static class UnitOfWorkWrap
    {
    }
}
