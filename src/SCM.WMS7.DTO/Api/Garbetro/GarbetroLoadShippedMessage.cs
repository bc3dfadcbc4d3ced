namespace SCM.WMS7.DTO.Api.Garbetro
{
    /// <summary>
    /// The message logged when a load order is shipped.
    /// </summary>
    public class GarbetroLoadShippedMessage
    {
        public string LOAD_ID { get; set; }

        public string VIN_NUMBER { get; set; }

        public string BUSINESS_TYPE { get; set; }

        /// <summary>yyyy-MM-dd HH:mm:ss</summary>
        public string SHIPPED_DATE { get; set; }

        public string PROCESS_RESULT { get; set; }
    }
}
