namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// The status to set on one line of an inventory move.
    /// </summary>
    public class InvMoveLineStatusBatch
    {
        public string LINE_ID { get; set; }

        public InvMoveStatusEnum2 STATUS { get; set; }
    }
}
