namespace SCM.WMS7.DTO.Config.Lifecycle
{
    public class Lifecycle_Detail
    {
        public string UUID { get; set; }
    }
}
