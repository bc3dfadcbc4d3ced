/*
 * Declares customer master-data operations: searches that return query DTOs, edit DTOs or customer
 * entities, fetch by one id or by a list of ids, single and batch save, delete, and lookup of a
 * customer's container LPN data.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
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
        List<customer> GetCustomers(List<string> customerIds);
        bool DeleteCustomerById(List<string> customerIDs);
        CustomerLpnDTO GetCustomerContainerLpn(string customerId);
        /// <summary>
        /// Returns nothing, unlike SaveCustomer, which reports success as a bool.
        /// </summary>
        void BatchSaveCustomers(List<CustomerEditDTO> customerDTOs);
        List<customer> Search(SearchParameters searchParam);

    }
}
