namespace SCM.WMS7.DTO.Api.Bestow
{
    public static class ReleaseProcessorExtensions
    {
    }
}
