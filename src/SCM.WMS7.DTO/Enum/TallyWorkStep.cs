/*
 * Names tally work steps, from Tally through Review, Fqc and Weigh to Packing.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum TallyWorkStep
    {
        Tally,
        Review,
        Fqc,
        Weigh,
        Packing,
    }
}
