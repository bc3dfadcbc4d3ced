namespace SCM.WMS7.Service.Common.EnumExtensions
{
    public class Ordinal
    {
    }
}
