namespace SCM.WMS7.DTO.Other
{
    /// <summary>
    /// One line of the business log: the bill, the kind of transaction and action, and a remark.
    /// </summary>
    public class WriteLogModelDTO
    {
        public string INVENTORY_NO { get; set; }

        public string TRAN_TYPE { get; set; }

        public string ACTION { get; set; }

        public string REMARK { get; set; }
    }
}
