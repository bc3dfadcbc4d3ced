/*
 * Names three field roles that serve as keys in the TableProperty to PropertyInfo map.
 */
namespace SCM.WMS7.Service.Common.Processor.DataDefaultProcessor
{
    public enum TableProperty
    {
        PrimaryField,
        PrimaryDetailField,
        DetailPrimaryField
    }
}
