namespace SCM.WMS7.DTO.SC
{
    /// <summary>
    /// Result of a load-order call that carries a typed payload: a message code and the content.
    /// </summary>
    public class PPResult<T>
    {
        public string MSGCODE { get; set; }
        public T CONTENT { get; set; }
        public string ERROR_MSG { get; set; }
    }
}
