/*
 * Two const strings equal to their names; RePutawayReplen contains PutawayReplen, so Contains
 * tests match both.
 */
namespace SCM.WMS7.DTO.Enum
{
    /// <summary>Replenishment types, by name.</summary>
    public static class ReplenishmentType
    {
        public const string PutawayReplen = "PutawayReplen";
        public const string RePutawayReplen = "RePutawayReplen";
    }
}
