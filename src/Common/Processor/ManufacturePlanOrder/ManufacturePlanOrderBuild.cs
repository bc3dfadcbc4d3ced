namespace SCM.WMS7.Service.Common.Processor.ManufacturePlanOrder
{
    /// <summary>
    /// Holds no members.
    /// </summary>
    public class ManufacturePlanOrderBuild
    {
    }
}
