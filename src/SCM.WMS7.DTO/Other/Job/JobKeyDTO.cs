namespace SCM.WMS7.DTO.Other.Job
{
    public class JobKeyDTO
    {
        public string JOB_GROUP { get; set; }
        public string JOB_NAME { get; set; }
    }
}
