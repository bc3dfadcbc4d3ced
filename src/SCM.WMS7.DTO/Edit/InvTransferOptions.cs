/*
 * Holds inventory transfer switches: four bool flags, one text flag, and two string constants
 * whose values match their own names, Putaway and InvMove.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class InvTransferOptions
    {
        public bool IsAllocation { get; set; }
        public bool IsAllowedPart { get; set; }
        public bool IsCheckInv { get; set; }
        public bool IsClosed { get; set; }
        public string IsCopyFromToEnabled { get; set; }
        public const string Putaway = "Putaway";
        public const string InvMove = "InvMove";
    }
}
