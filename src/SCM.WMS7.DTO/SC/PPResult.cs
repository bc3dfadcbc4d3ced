namespace SCM.WMS7.DTO.SC
{
    /// <summary>
    /// Result of a load-order call: a message code and a text content.
    /// </summary>
    public class PPResult
    {
        public string MSGCODE { get; set; }
        public string CONTENT { get; set; }
        public string ERROR_MSG { get; set; }
    }
}
