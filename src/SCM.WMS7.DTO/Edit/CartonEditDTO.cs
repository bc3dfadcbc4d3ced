namespace SCM.WMS7.DTO.Edit
{
    public class CartonEditDTO
    {
        public string CARTON_ID { get; set; }
    }
}
