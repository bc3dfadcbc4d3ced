/*
 * Handles customer create, read, update and delete on top of a shared base-data helper, plus
 * static mappers that turn shipping-order and customer edit DTOs into other DTO shapes. Queries,
 * single saves, ID lookups and deletes all go through _baseDataEx, and BatchSaveCustomers repeats
 * SaveCustomer inside one ReadCommitted transaction opened on _unitofWork's context.
 * GetCustomerContainerLpn maps a loaded customer onto an LPN DTO and stamps a newly generated
 * number on it. DeleteSkullot forwards a batch delete to a configuration client and turns its
 * result code into a flag-and-message result. Private reflection helpers read primary-key
 * properties by name, and GetEditDto turns quoted key tuples into a raw SQL IN query over the
 * entity's mapped table.
 */
using Autofac;
using AutoMapper;
using Dapper;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Common.AttributeEx;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Proxy.ThirdParty;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using static SCM.WMS7.Service.Common.CommonMethod;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using SCM.WMS7.Service.OperationLog;
using Quantum.FrameWorkCore.Log;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 客户增删改查服务
    /// </summary>
    public class CustomersService : BaseService, ICustomersService
    {
        /// <summary>
        /// Used by every query, save, lookup and delete method below.
        /// </summary>
        private BaseDataServiceEx _baseDataEx;
        /// <summary>
        /// Work context handed to CommonMethod.AutoFillModelData.
        /// </summary>
        private Quantum.Framework.IWmsWorkContext _unity;
        /// <summary>
        /// Supplies the EF Core DbContext for the batch transaction and for the raw SQL query in
        /// GetEditDto.
        /// </summary>
        private readonly UnitOfWork<scmwmsContext> _unitofWork;

        #region 数据操作类和表字段映射

        /// <summary>
        /// Copies the customer fields carried on a shipping order into a new customer DTO. The
        /// shipping order's single email, fax, contact and phone go into the "1" slots, and
        /// CUSTOMER_ADDRESS_BAR goes into ADDRESS_BAR. Second contacts, UDFs and description stay
        /// default, and the flags are fixed to active, no appointment and domain PUBLIC.
        /// </summary>
        public static CustomerEditDTO BuiltCustomerEditDtoFromShippingEditDto(ShippingOrderEditDTO shippingorderEditDTO)
        {
            var customereditdto = new CustomerEditDTO
            {
                CUSTOMER_ID = shippingorderEditDTO.CUSTOMER_ID,
                CUSTOMER_NAME = shippingorderEditDTO.CUSTOMER_NAME,
                CUSTOMER_GROUP = shippingorderEditDTO.CUSTOMER_GROUP,
                CUSTOMER_ADDRESS = shippingorderEditDTO.CUSTOMER_ADDRESS,
                ADDRESS_BAR = shippingorderEditDTO.CUSTOMER_ADDRESS_BAR,
                CUSTOMER_CITY = shippingorderEditDTO.CUSTOMER_CITY,
                CUSTOMER_COUNTY = shippingorderEditDTO.CUSTOMER_COUNTY,
                CUSTOMER_EMAIL1 = shippingorderEditDTO.CUSTOMER_EMAIL,
                CUSTOMER_FAX1 = shippingorderEditDTO.CUSTOMER_FAX,
                CUSTOMER_CONTACT1 = shippingorderEditDTO.CUSTOMER_CONTACT,
                CUSTOMER_PHONE1 = shippingorderEditDTO.CUSTOMER_PHONE,
                CUSTOMER_ZIP = shippingorderEditDTO.CUSTOMER_ZIP,
                CUSTOMER_COUNTRY = shippingorderEditDTO.CUSTOMER_COUNTRY,
                CUSTOMER_STATE = shippingorderEditDTO.CUSTOMER_STATE,
                IS_ACTIVE = "Y",
                IS_APPOINTMENT = "N",
                DOMAIN_NAME = "PUBLIC"
            };
            return customereditdto;
        }


        /// <summary>
        /// 特殊情况请特殊获取
        /// </summary>
        /// <param name="customerEditDTO"></param>
        /// <param name="IsUpdateCustomer"></param>
        /// <returns></returns>
        public static Configration.DTO.Edit.CustomerEditDTO BuiltConfigrationCustomerEditDto(CustomerEditDTO customerEditDTO, bool IsUpdateCustomer = true)
        {
            // ID, domain, first contact, first phone, address and group are copied whatever the
            // flag is.
            var customereditdto = new Configration.DTO.Edit.CustomerEditDTO();
            customereditdto.CustomerID = customerEditDTO.CUSTOMER_ID;
            customereditdto.DomainName = customerEditDTO.DOMAIN_NAME;
            customereditdto.ContactName = customerEditDTO.CUSTOMER_CONTACT1;
            customereditdto.ContactTel = customerEditDTO.CUSTOMER_PHONE1;
            customereditdto.Address = customerEditDTO.CUSTOMER_ADDRESS;
            customereditdto.CUSTOMER_GROUP = customerEditDTO.CUSTOMER_GROUP;
            // With IsUpdateCustomer false the result holds only those six fields, and CustomerName
            // stays default. With true, names are remapped as well, for example CUSTOMER_STATE to
            // Province, CUSTOMER_VAT to VAT and CUSTOMER_SHORT_NAME to CustomerShortName.
            if (IsUpdateCustomer)
            {
                customereditdto.City = customerEditDTO.CUSTOMER_CITY;
                customereditdto.COUNTY = customerEditDTO.CUSTOMER_COUNTY;
                customereditdto.CONTACT_NAME2 = customerEditDTO.CUSTOMER_CONTACT2;
                customereditdto.COUNTRY = customerEditDTO.CUSTOMER_COUNTRY;
                customereditdto.CUSTOMER_DESCRIPTION = customerEditDTO.CUSTOMER_DESCRIPTION;
                customereditdto.CONTACT_EMAIL1 = customerEditDTO.CUSTOMER_EMAIL1;
                customereditdto.CONTACT_EMAIL2 = customerEditDTO.CUSTOMER_EMAIL2;
                customereditdto.CONTACT_FAX1 = customerEditDTO.CUSTOMER_FAX1;
                customereditdto.CONTACT_FAX2 = customerEditDTO.CUSTOMER_FAX2;
                customereditdto.CustomerName = customerEditDTO.CUSTOMER_NAME;
                customereditdto.CONTACT_TEL2 = customerEditDTO.CUSTOMER_PHONE2;
                customereditdto.CUSTOMER_REMARK = customerEditDTO.CUSTOMER_REMARK;
                customereditdto.CustomerShortName = customerEditDTO.CUSTOMER_SHORT_NAME;
                customereditdto.Province = customerEditDTO.CUSTOMER_STATE;
                customereditdto.CustomerUdf1 = customerEditDTO.CUSTOMER_UDF1;
                customereditdto.CustomerUdf2 = customerEditDTO.CUSTOMER_UDF2;
                customereditdto.CustomerUdf3 = customerEditDTO.CUSTOMER_UDF3;
                customereditdto.CustomerUdf4 = customerEditDTO.CUSTOMER_UDF4;
                customereditdto.CustomerUdf5 = customerEditDTO.CUSTOMER_UDF5;
                customereditdto.CUSTOMER_UDF6 = customerEditDTO.CUSTOMER_UDF6;
                customereditdto.CUSTOMER_UDF7 = customerEditDTO.CUSTOMER_UDF7;
                customereditdto.CUSTOMER_UDF8 = customerEditDTO.CUSTOMER_UDF8;
                customereditdto.CUSTOMER_UDF9 = customerEditDTO.CUSTOMER_UDF9;
                customereditdto.CUSTOMER_UDF10 = customerEditDTO.CUSTOMER_UDF10;
                customereditdto.CUSTOMER_UDF11 = customerEditDTO.CUSTOMER_UDF11;
                customereditdto.CUSTOMER_UDF12 = customerEditDTO.CUSTOMER_UDF12;
                customereditdto.CUSTOMER_UDF13 = customerEditDTO.CUSTOMER_UDF13;
                customereditdto.CUSTOMER_UDF14 = customerEditDTO.CUSTOMER_UDF14;
                customereditdto.CUSTOMER_UDF15 = customerEditDTO.CUSTOMER_UDF15;
                customereditdto.CUSTOMER_UDF16 = customerEditDTO.CUSTOMER_UDF16;
                customereditdto.CUSTOMER_UDF17 = customerEditDTO.CUSTOMER_UDF17;
                customereditdto.CUSTOMER_UDF18 = customerEditDTO.CUSTOMER_UDF18;
                customereditdto.CUSTOMER_UDF19 = customerEditDTO.CUSTOMER_UDF19;
                customereditdto.CUSTOMER_UDF20 = customerEditDTO.CUSTOMER_UDF20;
                customereditdto.VAT = customerEditDTO.CUSTOMER_VAT;
                customereditdto.ZIP = customerEditDTO.CUSTOMER_ZIP;
                customereditdto.IS_ACTIVE = customerEditDTO.IS_ACTIVE;
                customereditdto.IS_SHIPPING_VOUCHER = customerEditDTO.IS_SHIPPING_VOUCHER;
            }
            return customereditdto;
        }

        #endregion

        public void AutoFillModelData<T>(T oraModel)
        {
            // Common fields are filled from the work context first, then the base class fill runs
            // on the same object. Where both set a property, the base call's value is the one that
            // remains.
            CommonMethod.AutoFillModelData(oraModel, this._unity, false);
            base.AutoFillModelData(oraModel);
        }

        public List<CustomerQueryDTO> GetCustomerQueryDTOByParam(SearchParameters seachParameters)
        {
            // The dynamic search parameters are applied to the customer entity, and the matches
            // are projected to the query DTO.
            var queryDTO = _baseDataEx.GetQueryModeList<customer, CustomerQueryDTO>(seachParameters);
            return queryDTO;
        }

        public List<CustomerEditDTO> GetCustomerEditDTOByParam(SearchParameters seachParameters)
        {
            // Same search as above, but projected to the edit DTO, which carries the full set of
            // editable fields.
            var queryDTO = _baseDataEx.GetQueryModeList<customer, CustomerEditDTO>(seachParameters);
            return queryDTO;
        }


        public bool SaveCustomer(CustomerEditDTO customerDTO)
        {
            // CUSTOMER_ID from the DTO is passed as the key for the save. The return value is
            // constant true, so a failed save can reach the caller only as an exception.
            _baseDataEx.SaveModel<customer, CustomerEditDTO>(customerDTO, customerDTO.CUSTOMER_ID);
            return true;
        }
        /// <summary>
        /// 批量修改
        /// </summary>
        /// <param name="customerDTOs"></param>
        public void BatchSaveCustomers(List<CustomerEditDTO> customerDTOs)
        {
            // Commit is reached only after every DTO in the list has been saved without throwing.
            // An exception at any element rolls back the transaction and is thrown again. An empty
            // list commits an empty transaction.
            using (var trans = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                try
                {
                    foreach (var customerDTO in customerDTOs)
                    {
                        this.SaveCustomer(customerDTO);
                    }
                    trans.Commit();
                }
                catch (Exception exp)
                {
                    trans.Rollback();
                    throw exp;
                }
            }
        }
        public CustomerEditDTO GetCustomerEditDTOById(string customerID)
        {
            // Loads one customer by its ID and maps it to the edit DTO.
            var customerDTO = _baseDataEx.GetEditModel<customer, CustomerEditDTO>(customerID);
            return customerDTO;
        }

        public List<customer> GetCustomers(List<string> customerIds)
        {
            // A null or empty list returns an empty list at once, without building a search.
            if (customerIds == null || customerIds.Count == 0) return new List<customer>();
            // Builds a single List_IN condition on CUSTOMER_ID that holds the whole ID list, and
            // passes the ID count to BuildSearchParameters along with it.
            var seachParameters = CommonMethod.BuildSearchParameters(customerIds.Count, new ConditionItem()
            {
                Field = "CUSTOMER_ID",
                Method = QueryMethod.List_IN,
                Value = customerIds
            });
            var customers = _baseDataEx.Search<customer>(seachParameters);
            return customers;
        }
        /// <summary>
        ///批量删除客户
        /// </summary>
        /// <param name="customerIDs"></param>
        /// <returns></returns>
        public bool DeleteCustomerById(List<string> customerIDs)
        {
            // The predicate matches every customer whose CUSTOMER_ID is in the list. An empty list
            // matches no row. The return value is constant true.
            _baseDataEx.Delete<customer>((customer d) => customerIDs.Contains(d.CUSTOMER_ID));
            return true;
        }
        //根据customerid的值获取lpn model
        public CustomerLpnDTO GetCustomerContainerLpn(string customerId)
        {
            var shippingContainerDto = new CustomerLpnDTO();
            // Loads the customer and copies its mapped fields onto the new LPN DTO.
            var customerDTO = _baseDataEx.GetEditModel<customer, CustomerEditDTO>(customerId);
            WmsAutoMapper.Mapper.Map(customerDTO, shippingContainerDto);
            // LPN_ID is set after the mapping, so a value written by the mapper cannot survive.
            // Each call draws a fresh number from the SHIPPING_CONTAINER sequence.
            shippingContainerDto.LPN_ID = NextNumGenService.GetInstance().GenNextNumStr("SHIPPING_CONTAINER", null);
            return shippingContainerDto;
        }

        #region 批次管理
        /// <summary>
        /// 删除SKU批次
        /// </summary>
        /// <param name="sku"></param>
        /// <param name="tag"></param>
        /// <returns></returns>
        public SimpleJsonData DeleteSkullot(string sku, string tag)
        {
            // The transaction ID is read once here for the non-zero result path; the exception
            // path reads it again when it builds its message.
            string transactionId = LogEx.GetTransactionId();
            // Flag starts as true, and each failure path below sets it to false.
            SimpleJsonData result = new SimpleJsonData
            {
                Flag = true
            };
            try
            {
                var apiResult = SCMConfigrationClinet.GetInstance().DeleteSkuLlot(sku, tag);
                // A resultCode of 0 counts as success, and the data value is written into the
                // message as the number of deleted batch rows.
                if (apiResult.resultCode == 0)
                {
                    result.Msg = C.R(string.Format("成功删除 {0} 条批次数据", apiResult.data));
                }
                else
                {
                    // A non-zero code is reported as zero rows deleted, tagged with the
                    // transaction ID. The API's own msg is logged together with the sku and tag.
                    result.Flag = false;
                    result.Msg = C.R("成功删除 0 条批次数据" + "[" + transactionId + "]");
                    LogEx.LogInfo($"删除sku_llot表中的批次({sku},{tag})失败：" + apiResult.msg);
                }
            }
            catch (Exception ex)
            {
                // An exception does not propagate. It becomes a false flag plus its message and
                // the transaction ID, and it is logged as an error.
                result.Flag = false;
                result.Msg = C.R("删除sku_llot表中的批次出现异常：" + ex.Message + "[" + LogEx.GetTransactionId() + "]");
                LogEx.LogError(ex);
            }
            return result;
        }
        #endregion

        /// <summary>
        /// 动态查询时直接SQL特殊处理自定义列
        /// </summary>
        /// <param name="item"></param>
        /// <param name="primaryKeys"></param>
        /// <returns></returns>
        private DefaultLambdaExpression<T> BuildLambda<T, D>(D item, string[] primaryKeys)
        {
            // For each key name, reads the property of the same name from D by reflection and
            // appends the name and its value to a lambda for T. Names are matched
            // case-sensitively. A name with no public property makes GetProperty return null, so
            // the next line throws NullReferenceException.
            var count = primaryKeys.Length;
            var lambda = new DefaultLambdaExpression<T>();
            for (int i = 0; i < count; i++)
            {
                var info = typeof(D).GetProperty(primaryKeys[i]);
                var val = info.GetValue(item);
                lambda.Append(info.Name, val);
            }
            return lambda;
        }
        private object[] GetPrimaryKeyValue<D>(D item, string[] primaryKeys)
        {
            // Returns the key values in the order of primaryKeys. For example, keys {"A","B"} give
            // {item.A, item.B}.
            var count = primaryKeys.Length;
            var keyVal = new object[count];
            for (int i = 0; i < count; i++)
            {
                var info = typeof(D).GetProperty(primaryKeys[i]);
                var val = info.GetValue(item);
                keyVal[i] = val;
            }
            return keyVal;
        }
        /// <summary>
        /// 动态查询时直接SQL特殊处理自定义列
        /// </summary>
        /// <param name="dtoList">实体</param>
        /// <param name="primaryKeys">实体的主键名集合</param>
        /// <returns>SQL的Where条件</returns>
        private List<string> BuildSqlWhere<D>(List<D> dtoList, string[] primaryKeys)
        {
            var lambdas = new List<string>();
            var count = primaryKeys.Length;
            foreach (var item in dtoList)
            {
                // Builds one parenthesised tuple per DTO, with the values in primaryKeys order.
                var keyVal = new object[count];
                for (int i = 0; i < count; i++)
                {
                    var info = typeof(D).GetProperty(primaryKeys[i]);
                    var val = info.GetValue(item);
                    // Each value is turned into a string, backslashes and single quotes are
                    // doubled, and the result is wrapped in single quotes. For example, O'Brien
                    // and 7 give 'O''Brien' and '7'. A null value becomes an empty string, so it
                    // gives ''.
                    keyVal[i] = string.Format("'{0}'", Convert.ToString(val).Replace("\\", "\\\\").Replace("'", "''"));
                }
                // For the values above, this line adds ('O''Brien','7') to the list.
                lambdas.Add($"({ string.Join(",",keyVal)})");
            }
            return lambdas;
        }
        /// <summary>
        /// 动态查询时直接SQL特殊处理自定义列
        /// </summary>
        /// <typeparam name="T">查询实体</typeparam>
        /// <typeparam name="D">Edit-DTO</typeparam>
        /// <param name="dtoList">Edit-DTO</param>
        /// <param name="primaryKeys">Edit-DTO 主键名列表</param>
        /// <param name="sqlWhere">Edit-DTO 对应Sql的where列表</param>
        /// <returns></returns>
        private IQueryable<T> GetEditDto<T, D>(List<D> dtoList, string[] primaryKeys, List<string> sqlWhere)
            where T : class, new()
        {
            // T must be an entity type in the context's model. The table name and the primary-key
            // column names come from that model, and the columns are joined in key order.
            var entityType = this._unitofWork.DataContext.Model.FindEntityType(typeof(T));
            var columns = entityType.FindPrimaryKey().Properties.Select(x => x.GetColumnName());
            string strColumns = string.Join(",", columns);
            var table = entityType.GetTableName();
            // Each tuple in sqlWhere must list its values in the same order as these key columns.
            // For example, key CUSTOMER_ID with tuples ('C1') and ('C2') gives SELECT * FROM
            // customer WHERE (CUSTOMER_ID) IN (('C1'),('C2')).
            var sql = $"SELECT * FROM {table} WHERE ({strColumns}) IN ({string.Join(",", sqlWhere)})";
            return this._unitofWork.DataContext.Set<T>().FromSqlRaw<T>(sql).AsQueryable();
        }
    }
}
