/*
 * Validates a location against a receipt: Init takes the receipt id and location, and Validate
 * runs.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.CustomsDeclaration.Dradera.LocValidation
{
    /// <summary>
    /// 库位系验
    /// </summary>
    public interface ILocValidation
    {
        void Init(string receiptId, string loc);

        void Validate();
    }
}
