// Stand-in for another system of the suite (SCM.Mobile.DTO.Query), which can't be had: declared from its uses in src/.
namespace SCM.Mobile.DTO.Query
{
    public class UdfResourceQueryDTO
    {
        public string UdfValue { get; set; }
        public string ColumnName { get; set; }
        public string ResourceValue { get; set; }
    }
}
