namespace SCM.WMS7.DTO.Api.Request
{
    public static class SerialNoReviewFactory
    {
    }
}
