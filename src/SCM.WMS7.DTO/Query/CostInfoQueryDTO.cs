namespace SCM.WMS7.DTO.Query
{
    public class CostInfoQueryDTO
    {
        public string CHARGE_TYPE_SC { get; set; }
    }
}
