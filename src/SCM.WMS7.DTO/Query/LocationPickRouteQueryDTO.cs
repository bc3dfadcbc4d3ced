/*
 * Describes a pick route: its int ID and route ID, name, type, position, package level and task
 * tag, the area, zone and equipment it relates to, a main container code and name, five UDF
 * fields, and update stamps.
 */
namespace SCM.WMS7.DTO.Query
{
    public class LocationPickRouteQueryDTO
    {
        public string MAIN_CONTAINER_SYS_CODE { get; set; }
        public string MAIN_CONTAINER_SYS_NAME { get; set; }
        public string PICK_ROUTE_ID { get; set; }
        public string AREA_ID { get; set; }
        /// <summary>
        /// ID is a non-nullable int that reads as 0 until set, and it is separate from the string
        /// PICK_ROUTE_ID.
        /// </summary>
        public int ID { get; set; }
        public string IS_ACTIVE { get; set; }
        public string LOC_GROUP_WH_STATUS { get; set; }
        public string PACKAGE_LEVEL { get; set; }
        public string PICK_ROUTE_NAME { get; set; }
        public string PICK_ROUTE_POSITION { get; set; }
        public string PICK_ROUTE_TYPE { get; set; }
        public string RELATED_EQUIPMENT_CODE { get; set; }
        public string TASK_TAG { get; set; }
        public string UDF1 { get; set; }
        public string UDF2 { get; set; }
        public string UDF3 { get; set; }
        public string UDF4 { get; set; }
        public string UDF5 { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string ZONE_ID { get; set; }
    }
}
