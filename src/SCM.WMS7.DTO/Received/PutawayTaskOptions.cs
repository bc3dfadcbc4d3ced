namespace SCM.WMS7.DTO.Received
{
    public class PutawayTaskOptions
    {
    }
}
