namespace SCM.WMS7.DTO.Query
{
    public class AutoFlattenMapper<T1, T2>
    {
        public string Suffix { get; set; }
    }
}
