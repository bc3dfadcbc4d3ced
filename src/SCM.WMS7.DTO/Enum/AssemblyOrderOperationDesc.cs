/*
 * Holds string constants whose value equals the constant's name, and each value is copied into the
 * calling code when that code is compiled.
 */
namespace SCM.WMS7.DTO.Enum
{
    public class AssemblyOrderOperationDesc
    {
        public const string VasConfirmPutaway = "VasConfirmPutaway";
    }
}
