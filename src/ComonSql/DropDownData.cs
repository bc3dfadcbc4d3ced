/*
 * A plain pair of strings, key and value, both null until they are set.
 */
namespace SCM.WMS7.Service.ComonSql
{
    public class DropDownData
    {
        public string key { get; set; }
        public string value { get; set; }
    }
}
