/*
 * Declares the class CustomUdfPrintData, which has no members, in the carrier sign encode
 * namespace.
 */
namespace FENLARIA.WMS7.Service.ThreeCarrierInterface.Sign.Encode
{
    public class CustomUdfPrintData
    {
    }
}
