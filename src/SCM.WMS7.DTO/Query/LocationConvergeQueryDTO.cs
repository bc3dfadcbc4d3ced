namespace SCM.WMS7.DTO.Query
{
    public class LocationConvergeQueryDTO
    {
        public string LOC_CONVERGE { get; set; }
    }
}
