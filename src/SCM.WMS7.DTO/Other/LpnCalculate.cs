/*
 * Two modes: Restrict, the default at zero, and AverageCapcity.
 */
namespace SCM.WMS7.DTO.Other
{
    public enum LpnCalculate
    {
        Restrict,
        AverageCapcity,
    }
}
