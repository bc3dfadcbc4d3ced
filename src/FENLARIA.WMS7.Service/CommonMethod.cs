namespace FENLARIA.WMS7.Service
{
    public static class CommonMethod
    {
    }
}
