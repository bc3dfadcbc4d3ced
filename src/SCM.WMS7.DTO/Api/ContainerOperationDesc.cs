/*
 * Keeps container operation names as string constants equal to their identifiers. Const values are
 * copied into the callers, so changing one needs those callers rebuilt.
 */
namespace SCM.WMS7.DTO.Api
{
    public class ContainerOperationDesc
    {
        public const string ContainerOrderSowing = "ContainerOrderSowing";
        public const string ContainerSowing = "ContainerSowing";
        public const string SerialShipped = "SerialShipped";
        public const string ContainerPickCompleted = "ContainerPickCompleted";
        public const string ContainerPick = "ContainerPick";
    }
}
