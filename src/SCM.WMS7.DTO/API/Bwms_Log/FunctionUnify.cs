/*
 * Holds the constant text Allocate, which is compiled into every caller.
 */
namespace SCM.WMS7.DTO.API.Bwms_Log
{
    public static class FunctionUnify
    {
        public const string Allocate = "Allocate";
    }
}
