namespace SCM.WMS7.DTO.Config.Lifecycle
{
    public class Lifecycle
    {
        public string NUMBER_OF_REPETITIONS { get; set; }
    }
}
