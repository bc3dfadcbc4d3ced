/*
 * TableParamter pairs an entity type with the TableParamType that says how its lookup parameter is
 * read, and DefaultTableParamKeyField holds the LPN_ID key field name.
 */
namespace SCM.WMS7.Service.Common.Processor.DataDefaultProcessor
{
    public class TableParamter
    {
        public System.Type Table { get; set; }

        public TableParamType ParamType { get; set; }
    }


    public class DefaultTableParamKeyField
    {
        public const string LpnPrimaryField = "LPN_ID";
    }
}
