/*
 * Picks a generate service by an order type string.
 */
using System;

namespace SCM.WMS7.Service.CustomsDeclaration.LF.LpnOffShelf
{
    public interface IGenerateServiceFactory
    {
        IGenerateService Create(String orderType);
    }
}
