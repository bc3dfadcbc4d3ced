namespace SCM.WMS7.DTO.Customization.Brirario
{
    public class InvmoveListDTO
    {
        public string FROM_LOC { get; set; }
        public string MOVE_ID { get; set; }
        public string TO_LOC { get; set; }
    }
}
