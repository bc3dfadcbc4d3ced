/*
 * Carries the settings for a move: a putaway rule id plus four on/off switches.
 */
namespace SCM.WMS7.Service
{
    public class MoveOptions
    {
        public string PutawayRuleId { get; set; }

        public bool IsNotCheckFullMatch { get; set; }

        public bool IsHoldToLoc { get; set; }

        public bool IsConvertSerialQty { get; set; }

        public bool IsClearToCaseId { get; set; }
    }
}
