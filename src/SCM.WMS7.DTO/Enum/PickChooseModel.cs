/*
 * Three models numbered 0 to 2; DPSPickDAS is 0 and the default.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum PickChooseModel
    {
        DPSPickDAS,
        DPSPickWorkstationSort,
        WorkstationPickDAS,
    }
}
