/*
 * Holds one reason constant, InvCount, whose value is its name.
 */
namespace SCM.WMS7.DTO.Other
{
    public class InvHoldReason
    {
        public const string InvCount = "InvCount";
    }
}
