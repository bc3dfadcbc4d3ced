/*
 * Enum in which Cut has the default value 0 and Platform has 1.
 */
namespace SCM.WMS7.DTO.CustomsDeclaration.JALDAREN
{
    public enum WeightingOperationType
    {
        Cut,
        Platform,
    }
}
