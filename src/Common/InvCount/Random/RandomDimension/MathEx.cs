namespace SCM.WMS7.Service.Common.InvCount.Random.RandomDimension
{
    public static class MathEx
    {
    }
}
