namespace SCM.WMS7.Service.Common.SkuMutex
{
    /// <summary>The size checks a carton suggestion applies (listed by ordinal code).</summary>
    public enum SizeConstraint
    {
        LengthWidthHeight,
        Weight,
    }
}
