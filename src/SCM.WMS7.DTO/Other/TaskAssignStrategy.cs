/*
 * Two strategies; Balance is 0 and so also the default value.
 */
namespace SCM.WMS7.DTO.Other
{
    public enum TaskAssignStrategy
    {
        Balance,
        TaskEvenly,
    }
}
