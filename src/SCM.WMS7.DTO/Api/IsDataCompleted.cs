namespace SCM.WMS7.DTO.Api
{
    public abstract class IsDataCompleted
    {
        public bool IsCompleted { get; set; }
    }
}
