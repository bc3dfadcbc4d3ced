namespace SCM.WMS7.DTO
{
    public static class Sku
    {
    }
}
