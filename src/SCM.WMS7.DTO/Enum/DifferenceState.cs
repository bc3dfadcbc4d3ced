/*
 * Eight states numbered 0 to 7: Loss 0, Profit 1, then More/Less pairs from 2.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum DifferenceState
    {
        Loss,
        Profit,
        CaseMore,
        CaseLess,
        PieceMore,
        PieceLess,
        OtherMore,
        OtherLess,
    }
}
