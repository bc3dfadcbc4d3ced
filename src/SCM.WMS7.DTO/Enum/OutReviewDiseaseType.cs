/*
 * MissingReport is 0, Breaking 1 and CargoShortage 2; MissingReport is the default.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum OutReviewDiseaseType
    {
        MissingReport,
        Breaking,
        CargoShortage,
    }
}
