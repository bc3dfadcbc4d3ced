/*
 * Holds one filter condition of a data insulate entry: field, query method, value, logic and
 * group, all kept as strings.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class DataInsulateFilterEditDTO
    {
        public string DI_ID { get; set; }
        public string FIELD { get; set; }
        public string GROUPS { get; set; }
        public string LOGIC { get; set; }
        public string OBJ_VALUE { get; set; }
        public string QUERY_METHOD { get; set; }
    }
}
