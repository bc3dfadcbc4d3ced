/*
 * Declares location validation that is initialised with a receipt id and a location, then
 * validated.
 */
namespace SCM.WMS7.Service.CustomsDeclaration.Dradera.LocValidation
{
    public interface ILocValidation
    {
        void Init(string receiptId, string loc);

        void Validate();
    }
}
