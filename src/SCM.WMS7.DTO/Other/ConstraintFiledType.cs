/*
 * DATE has value zero, so an unset field of this type reads as DATE.
 */
namespace SCM.WMS7.DTO.Other
{
    public enum ConstraintFiledType
    {
        DATE,
        NUMBER,
        STRING,
    }
}
