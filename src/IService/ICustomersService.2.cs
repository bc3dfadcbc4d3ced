/*
 * Declares customer members that return query DTOs, edit DTOs or customer entities, save one or
 * many edit DTOs, delete by a list of ids, and read a CustomerLpnDTO for one customer.
 */
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.IService
{
    public interface ICustomersService
    {
        List<CustomerQueryDTO> GetCustomerQueryDTOByParam(SearchParameters seachParameters);

        List<CustomerEditDTO> GetCustomerEditDTOByParam(SearchParameters seachParameters);

        bool SaveCustomer(CustomerEditDTO customerDTO);

        CustomerEditDTO GetCustomerEditDTOById(string customerID);

        /// <summary>
        /// Returns customer entities for a list of ids, not DTOs.
        /// </summary>
        List<customer> GetCustomers(List<string> customerIds);

        bool DeleteCustomerById(List<string> customerIDs);

        CustomerLpnDTO GetCustomerContainerLpn(string customerId);

        /// <summary>
        /// Returns nothing, unlike SaveCustomer, which reports a bool for a single DTO.
        /// </summary>
        void BatchSaveCustomers(List<CustomerEditDTO> customerDTOs);

        /// <summary>
        /// Returns customer entities from SearchParameters, while the two other searches return
        /// DTOs.
        /// </summary>
        List<customer> Search(SearchParameters searchParam);
    }
}
