/*
 * Two modes, Forbidden (zero, the default) and DoValidation (one).
 */
namespace SCM.WMS7.DTO.Other
{
    public enum ConstraintsExcuteModel
    {
        Forbidden,
        DoValidation,
    }
}
