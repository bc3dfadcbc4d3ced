/*
 * Names a table, a reference field and whether it has a GUID.
 */
namespace SCM.WMS7.DTO.Other
{
    public class DataSetting
    {
        public bool HasGUID { get; set; }
        public string ReferenceField { get; set; }
        public string TableName { get; set; }
    }
}
