namespace SCM.WMS7.DTO.Api.EMPSDTO
{
    public static class RefTable
    {
    }
}
