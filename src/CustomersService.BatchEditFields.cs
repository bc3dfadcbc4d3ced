/*
 * Provides customer data services and a family of batch field-edit routines for customers and for
 * several other tables: billing receivables and payables, sku rules, inventory adjust, move,
 * transfer and ownership transfer, waves, putaway task details and load order details. Plain
 * customer calls pass straight through to BaseDataServiceEx. Each typed batch edit follows the
 * same pattern: load the row by key, record field differences, copy the DTO onto the entity, apply
 * the per-field rules, then update and commit that row. Rows that are not found are collected into
 * a list. After every other row has been committed, that list is thrown as one BusinessException.
 * The generic BatchEditFields<T, D> instead loads every target row with one raw SQL IN query over
 * composite keys, commits once, and writes operation logs keyed by a business id built from key
 * values joined with delimiter.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SCM.WMS7.DTO.Query;
using Autofac;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using WmsAutoMapper;
using SCM.WMS7.Service.Common;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.Proxy.ThirdParty;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.Framework;
using SCM.RoleManage.DTO;
using SCM.WMS7.Service.TaskAssignmentService;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using System;
using System.Reflection;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore.Metadata;
using Quantum.FrameWorkCore.BaseClass.DTO;
using SCM.WMS7.DTO.Edit.Common;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service
{
    public class CustomersService : BaseService, ICustomersService
    {
        /// <summary>
        /// Data helper that every single-customer query, save, edit-model and delete call is routed
        /// through.
        /// </summary>
        private BaseDataServiceEx _baseDataEx;
        /// <summary>
        /// Container used to resolve repositories, units of work and other services on demand
        /// inside the methods.
        /// </summary>
        private IWmsWorkContext _unity;
        /// <summary>
        /// Resolved once in the constructor and shared by BatchSaveCustomers (its transaction),
        /// BatchEditSkuFields and BatchLoadOrderDetailFields (their commits) and GetEditDto (its
        /// model metadata and raw query).
        /// </summary>
        private readonly UnitOfWork<scmwmsContext> _unitofWork;
      
        public CustomersService(BaseDataServiceEx baseDataEx, IWmsWorkContext unity)
        {
            // The readonly field declared below may still be assigned here because this is the
            // constructor. It separates key values inside a composite business id, for example
            // "L01" and "3" become "L01|^|3", and AddBatchEditLog splits on the same text.
            delimiter = "|^|";
            _baseDataEx = baseDataEx;
            _unity = unity;
            _unitofWork = _unity.Resolve<UnitOfWork<scmwmsContext>>();
        }

        private readonly string delimiter;

        /// <summary>
        /// Runs the project-level CommonMethod fill first and the base class fill second, both on
        /// the same model instance.
        /// </summary>
        public void AutoFillModelData<T>(T oraModel)
        {
            CommonMethod.AutoFillModelData<T>(oraModel, _unity);
            base.AutoFillModelData(oraModel);
        }

        /// <summary>
        /// Reads the customer table through the shared search parameters and projects each row to
        /// the query DTO; GetCustomerEditDTOByParam below differs only in the target DTO.
        /// </summary>
        public List<CustomerQueryDTO> GetCustomerQueryDTOByParam(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<customer, CustomerQueryDTO>(seachParameters);
        }

        public List<CustomerEditDTO> GetCustomerEditDTOByParam(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<customer, CustomerEditDTO>(seachParameters);
        }

        /// <summary>
        /// CUSTOMER_ID is passed as the key for the save. The method returns true whenever
        /// SaveModel returns; any failure can only reach the caller as an exception.
        /// </summary>
        public bool SaveCustomer(CustomerEditDTO customerDTO)
        {
            _baseDataEx.SaveModel<customer, CustomerEditDTO>(customerDTO, customerDTO.CUSTOMER_ID);

            return true;
        }

        /// <summary>
        /// Opens a ReadCommitted transaction on the context held by _unitofWork and saves each DTO
        /// in list order. The transaction commits only after the last save returns.
        /// </summary>
        public void BatchSaveCustomers(List<CustomerEditDTO> customerDTOs)
        {
            using (var tran = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                try
                {
                    foreach (CustomerEditDTO customerDTO in customerDTOs)
                    {
                        SaveCustomer(customerDTO);
                    }
                    tran.Commit();
                }
                catch (Exception ex)
                {
                    // Any exception from any save rolls the transaction back and is rethrown, so
                    // the caller sees the first failure and no later DTO is attempted.
                    tran.Rollback();
                    throw ex;
                }
            }
        }

        public List<customer> Search(SearchParameters searchParam)
        {
            // A new repository is resolved on every call; GetByPage applies the paging and filters
            // carried by searchParam, and the page is materialised with ToList.
            var crud = _unity.Resolve<CrudRepository<customer>>();
            return crud.GetByPage(searchParam).ToList();
        }

        public CustomerEditDTO GetCustomerEditDTOById(string customerID)
        {
            return _baseDataEx.GetEditModel<customer, CustomerEditDTO>(customerID);
        }

        /// <summary>
        /// 根据多个CustomerID查询客户信息
        /// </summary>
        /// <param name="customerIds"></param>
        /// <returns></returns>
        public List<customer> GetCustomers(List<string> customerIds)
        {
            // A null or empty id list returns an empty list without building or running a search.
            if (customerIds == null || customerIds.Count == 0)
            {
                return new List<customer>();
            }
            // This instance exists only so nameof can name the CUSTOMER_ID property for the
            // condition below.
            customer data = new customer();
            // Builds a single Contains condition on CUSTOMER_ID whose value is the whole id list,
            // so the search matches every customer whose id appears in customerIds.
            var seachParameters =
                CommonMethod.BuildSearchParameters(customerIds.Count,
                new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem[] {
                    new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem {
                        Field=nameof(data.CUSTOMER_ID),
                        Method=Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Contains,
                        Value =customerIds}
                });

            var items = _baseDataEx.Search<customer>(seachParameters);
            return items;

        }
        public bool DeleteCustomerById(List<string> customerIDs)
        {
            // Deletes every customer whose CUSTOMER_ID is in the list. True is returned whether or
            // not any row matched.
            _baseDataEx.Delete<customer>(d => customerIDs.Contains(d.CUSTOMER_ID));
            return true;
        }
        public CustomerLpnDTO GetCustomerContainerLpn(string customerId)
        {
            // Loads the customer edit model, maps it onto a new LPN DTO, then stamps a generated
            // container number on it.
            var customerLpn = new CustomerLpnDTO();

            var customerEdit = _baseDataEx.GetEditModel<customer, CustomerEditDTO>(customerId);

            Mapper.Map<CustomerEditDTO, CustomerLpnDTO>(customerEdit, customerLpn);
            // LPN_ID is assigned after the mapping so the map cannot overwrite the generated
            // number. It comes from the SHIPPING_CONTAINER sequence with no warehouse
            // configuration passed.
            customerLpn.LPN_ID = NextNumGenService.GetInstance().GenNextNumStr("SHIPPING_CONTAINER", (WHConfigQueryDTO)null);
            return customerLpn;

        }
        /// <summary>
        /// 构造客户dto从发货单的dto
        /// </summary>
        /// <param name="shippingorderEditDTO"></param>
        /// <returns></returns>
        public static CustomerEditDTO BuiltCustomerEditDtoFromShippingEditDto(ShippingOrderEditDTO shippingorderEditDTO)
        {
            // Copies the customer part of a shipping order into a new customer DTO. Several fields
            // change name on the way: CUSTOMER_ADDRESS_BAR goes to ADDRESS_BAR, and EMAIL, FAX,
            // CONTACT and PHONE go to the slot-1 fields. The new customer is marked active, not
            // appointment-based and in the PUBLIC domain.
            return new CustomerEditDTO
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
                DOMAIN_NAME = "PUBLIC",
            };
        }
        /// <summary>
        /// 构建配置中心客户dto
        /// </summary>
        /// <param name="customerEditDTO"></param>
        /// <param name="IsUpdateCustomer"></param>
        /// <returns></returns>
        public static SCM.Configration.DTO.Edit.CustomerEditDTO BuiltConfigrationCustomerEditDto(CustomerEditDTO customerEditDTO, bool IsUpdateCustomer = true)
        {
            // Six fields are always copied into the configuration-center DTO: id, domain, first
            // contact, first phone, address and group.
            var configCustomer = new SCM.Configration.DTO.Edit.CustomerEditDTO
            {
                CustomerID = customerEditDTO.CUSTOMER_ID,
                DomainName = customerEditDTO.DOMAIN_NAME,
                ContactName = customerEditDTO.CUSTOMER_CONTACT1,
                ContactTel = customerEditDTO.CUSTOMER_PHONE1,
                Address = customerEditDTO.CUSTOMER_ADDRESS,
                CUSTOMER_GROUP = customerEditDTO.CUSTOMER_GROUP,
            };
            // When IsUpdateCustomer is false, only the six fields above are set and every other
            // configuration field keeps its default. Note that the name is set only in this
            // branch.
            if (IsUpdateCustomer)
            {
                configCustomer.City = customerEditDTO.CUSTOMER_CITY;
                configCustomer.COUNTY = customerEditDTO.CUSTOMER_COUNTY;
                configCustomer.CONTACT_NAME2 = customerEditDTO.CUSTOMER_CONTACT2;
                configCustomer.COUNTRY = customerEditDTO.CUSTOMER_COUNTRY;
                configCustomer.CUSTOMER_DESCRIPTION = customerEditDTO.CUSTOMER_DESCRIPTION;
                configCustomer.CONTACT_EMAIL1 = customerEditDTO.CUSTOMER_EMAIL1;
                configCustomer.CONTACT_EMAIL2 = customerEditDTO.CUSTOMER_EMAIL2;
                configCustomer.CONTACT_FAX1 = customerEditDTO.CUSTOMER_FAX1;
                configCustomer.CONTACT_FAX2 = customerEditDTO.CUSTOMER_FAX2;
                configCustomer.CustomerName = customerEditDTO.CUSTOMER_NAME;
                configCustomer.CONTACT_TEL2 = customerEditDTO.CUSTOMER_PHONE2;
                configCustomer.CUSTOMER_REMARK = customerEditDTO.CUSTOMER_REMARK;
                configCustomer.CustomerShortName = customerEditDTO.CUSTOMER_SHORT_NAME;
                // The WMS state field feeds the configuration Province field, and the lines below
                // map VAT, ZIP, active flag and shipping-voucher flag one to one.
                configCustomer.Province = customerEditDTO.CUSTOMER_STATE;
                configCustomer.CustomerUdf1 = customerEditDTO.CUSTOMER_UDF1;
                configCustomer.CustomerUdf2 = customerEditDTO.CUSTOMER_UDF2;
                configCustomer.CustomerUdf3 = customerEditDTO.CUSTOMER_UDF3;
                configCustomer.CustomerUdf4 = customerEditDTO.CUSTOMER_UDF4;
                configCustomer.CustomerUdf5 = customerEditDTO.CUSTOMER_UDF5;
                configCustomer.CUSTOMER_UDF6 = customerEditDTO.CUSTOMER_UDF6;
                configCustomer.CUSTOMER_UDF7 = customerEditDTO.CUSTOMER_UDF7;
                configCustomer.CUSTOMER_UDF8 = customerEditDTO.CUSTOMER_UDF8;
                configCustomer.CUSTOMER_UDF9 = customerEditDTO.CUSTOMER_UDF9;
                configCustomer.CUSTOMER_UDF10 = customerEditDTO.CUSTOMER_UDF10;
                configCustomer.CUSTOMER_UDF11 = customerEditDTO.CUSTOMER_UDF11;
                configCustomer.CUSTOMER_UDF12 = customerEditDTO.CUSTOMER_UDF12;
                configCustomer.CUSTOMER_UDF13 = customerEditDTO.CUSTOMER_UDF13;
                configCustomer.CUSTOMER_UDF14 = customerEditDTO.CUSTOMER_UDF14;
                configCustomer.CUSTOMER_UDF15 = customerEditDTO.CUSTOMER_UDF15;
                configCustomer.CUSTOMER_UDF16 = customerEditDTO.CUSTOMER_UDF16;
                configCustomer.CUSTOMER_UDF17 = customerEditDTO.CUSTOMER_UDF17;
                configCustomer.CUSTOMER_UDF18 = customerEditDTO.CUSTOMER_UDF18;
                configCustomer.CUSTOMER_UDF19 = customerEditDTO.CUSTOMER_UDF19;
                configCustomer.CUSTOMER_UDF20 = customerEditDTO.CUSTOMER_UDF20;
                configCustomer.VAT = customerEditDTO.CUSTOMER_VAT;
                configCustomer.ZIP = customerEditDTO.CUSTOMER_ZIP;
                configCustomer.IS_ACTIVE = customerEditDTO.IS_ACTIVE;
                configCustomer.IS_SHIPPING_VOUCHER = customerEditDTO.IS_SHIPPING_VOUCHER;
            }
            return configCustomer;
        }

        #region 批量编辑客户基础信息
        /// <summary>
        /// Nothing happens unless both the customer list and the field list are non-empty.
        /// fieldList names the fields to compare, and fieldInfoList carries the per-field rules
        /// that SetValueByWay applies.
        /// </summary>
        public void BatchEditCustomerFields(List<CustomerEditDTO> customerList, List<string> fieldList
            , List<BatchEditRuleDetailQueryDTO> fieldInfoList = null)
        {
            if (customerList != null && customerList.Count > 0 && fieldList != null && fieldList.Count > 0)
            {
                var selectedFields = fieldList.ToArray();
                var crud = _unity.Resolve<CrudRepository<customer>>();
                // Resolved per call; its Commit is called once per customer inside the loop.
                var unitOfWork = _unity.Resolve<UnitOfWork<scmwmsContext>>();
                // Each entry is a two-element list of the DTO and its message. Only the message,
                // the last element, is used when the exception is built.
                var errorMessageList = new List<object>();
                foreach (var dto in customerList)
                {
                    var diffFields = new List<DifferentFieldValue>();
                    //验证数据库是否存在此客户
                    var customer = crud.GetByID(dto.CUSTOMER_ID);
                    if (customer == null)
                    {
                        //构建错误信息数据
                        errorMessageList.Add(new List<object>() { dto, $"{C.R("TradePartner_000001：")}{dto.CUSTOMER_ID}{C.R("TradePartner_000002")}" });
                        // A missing customer is recorded and skipped; the remaining customers are
                        // still processed and committed.
                        continue;
                    }
                    //比对修改前和修改后的数据记录修改前后的数据变化（用于记录“调整信息”和日志）
                    diffFields.AddRange(CommonMethod.CompareDiffFields(customer, dto, selectedFields));
                    //将dto有的而表无的字段属性值赋值给表属性（dto,表，忽略相等的字段，前缀）
                    CommonMethod.MapData(dto, customer, null, "", false, false, true, false);
                    //设定取值来源是表还是dto
                    CommonMethod.SetValueByWay(fieldInfoList, diffFields, customer);

                    // The update is followed straight away by a commit for this one customer, so
                    // customers saved earlier stay saved even if a later one fails.
                    crud.Update(customer);
                    //提交（事务，服务层）
                    unitOfWork.Commit(true);
                }
                //异常处理
                if (errorMessageList.Any())
                {
                    // Joins the message of every missing row with commas. For example, two missing
                    // ids give "msgA,msgB". This runs after all found rows were committed, so the
                    // exception reports skipped rows, not a rollback.
                    throw new BusinessException(string.Join(",", errorMessageList.Select(s => s as List<object>).Select(s => s.LastOrDefault().ToString()).ToArray()));
                }
            }
        }
        #endregion
        #region 批量编辑交易伙伴（结算应收单、结算应付单、sku）
        /// <summary>
        /// Same load, compare, map, apply-rules, update and commit pattern as the customer batch
        /// edit, applied to billing_receivable rows looked up by RECEIVABLE_ID.
        /// </summary>
        public void BatchEditBillingReceivableFields(List<DTO.BatchEdit.BatchBillingReceivableEditDTO> dtoList, List<string> fieldList
            , List<BatchEditRuleDetailQueryDTO> fieldInfoList = null)
        {
            if (dtoList != null && dtoList.Count > 0 && fieldList != null && fieldList.Count > 0)
            {
                var selectedFields = fieldList.ToArray();
                var crud = _unity.Resolve<CrudRepository<billing_receivable>>();
                var unitOfWork = _unity.Resolve<UnitOfWork<scmwmsContext>>();
                var errorMessageList = new List<object>();
                foreach (var dto in dtoList)
                {
                    var diffFields = new List<DifferentFieldValue>();
                    //验证数据库是否存在此结算应收单
                    var billingReceivable = crud.GetByID(dto.RECEIVABLE_ID);
                    if (billingReceivable == null)
                    {
                        //构建错误信息数据
                        errorMessageList.Add(new List<object>() { dto, $"{C.R("TradePartner_000003：")}{dto.RECEIVABLE_ID}{C.R("TradePartner_000002")}" });
                        continue;
                    }
                    //比对修改前和修改后的数据记录修改前后的数据变化
                    diffFields.AddRange(CommonMethod.CompareDiffFields(billingReceivable, dto, selectedFields));
                    //将dto有的而表无的字段属性值赋值给表属性（dto,表，忽略相等的字段，前缀）
                    CommonMethod.MapData(dto, billingReceivable, null, "", false, false, true, false);
                    //设定取值来源是表还是dto
                    CommonMethod.SetValueByWay(fieldInfoList, diffFields, billingReceivable);
                    crud.Update(billingReceivable);
                    // Commits per row, so a later failure does not undo earlier receivables.
                    unitOfWork.Commit(true);
                }
                //异常处理
                if (errorMessageList.Any())
                {
                    throw new BusinessException(string.Join(",", errorMessageList.Select(s => s as List<object>).Select(s => s.LastOrDefault().ToString()).ToArray()));
                }
            }
        }
        /// <summary>
        /// Same pattern for billing_payable rows looked up by PAYABLE_ID; a missing payable is
        /// recorded and skipped.
        /// </summary>
        public void BatchEditBillingPayableFields(List<BillingPayableEditDTO> dtoList, List<string> fieldList
            , List<BatchEditRuleDetailQueryDTO> fieldInfoList = null)
        {
            if (dtoList != null && dtoList.Count > 0 && fieldList != null && fieldList.Count > 0)
            {
                var selectedFields = fieldList.ToArray();
                var crud = _unity.Resolve<CrudRepository<billing_payable>>();
                var unitOfWork = _unity.Resolve<UnitOfWork<scmwmsContext>>();
                var errorMessageList = new List<object>();
                foreach (var dto in dtoList)
                {
                    var diffFields = new List<DifferentFieldValue>();
                    //验证数据库是否存在此结算应付单
                    var billingPayable = crud.GetByID(dto.PAYABLE_ID);
                    if (billingPayable == null)
                    {
                        //构建错误信息数据
                        errorMessageList.Add(new List<object>() { dto, $"{C.R("TradePartner_000004：")}{dto.PAYABLE_ID}{C.R("TradePartner_000002")}" });
                        continue;
                    }
                    //比对修改前和修改后的数据记录修改前后的数据变化
                    diffFields.AddRange(CommonMethod.CompareDiffFields(billingPayable, dto, selectedFields));
                    //将dto有的而表无的字段属性值赋值给表属性（dto,表，忽略相等的字段，前缀）
                    CommonMethod.MapData(dto, billingPayable, null, "", false, false, true, false);
                    //设定取值来源是表还是dto
                    CommonMethod.SetValueByWay(fieldInfoList, diffFields, billingPayable);
                    crud.Update(billingPayable);
                    // One commit per payable, in list order.
                    unitOfWork.Commit(true);
                }
                //异常处理
                if (errorMessageList.Any())
                {
                    throw new BusinessException(string.Join(",", errorMessageList.Select(s => s as List<object>).Select(s => s.LastOrDefault().ToString()).ToArray()));
                }
            }
        }
        #region 批量修改sku
        /// <summary>
        /// Same pattern for sku_rule rows. It uses the non-generic repository because the key is
        /// composite.
        /// </summary>
        public void BatchEditSkuFields(List<SCM.WMS7.DTO.Edit.SkuEditDTO> skuList, List<string> fieldList, List<BatchEditRuleDetailQueryDTO> fieldInfoList = null)
        {
            if (skuList != null && skuList.Count > 0 && fieldList != null && fieldList.Count > 0)
            {
                var selectedFields = fieldList.ToArray();
                //获取实体类
                var crud = _unity.Resolve<CrudRepository>();
                var errorMessageList = new List<object>();
                foreach (var dto in skuList)
                {
                    var diffFields = new List<DifferentFieldValue>();
                    //验证数据库是否存在此sku
                    var sku = crud.GetByID<sku_rule>(new object[] { dto.OWNER_ID, dto.SKU_ID });
                    if (sku == null)
                    {
                        //构建错误信息数据
                        errorMessageList.Add(new List<object>() { dto, $"货主{dto.OWNER_ID}，货品{dto.SKU_ID}不存在！" });
                        continue;
                    }
                    //比对修改前和修改后的数据记录修改前后的数据变化
                    diffFields.AddRange(CommonMethod.CompareDiffFields(sku, dto, selectedFields));
                    //将dto有的而表无的字段属性值赋值给表属性（dto,表，忽略相等的字段，前缀）
                    CommonMethod.MapData(dto, sku, null, "", false, false, true, false);
                    //设定取值来源是表还是dto
                    CommonMethod.SetValueByWay(fieldInfoList, diffFields, sku);
                    crud.Update(sku);
                    // Commits through the unit of work resolved in the constructor rather than one
                    // resolved for this call.
                    _unitofWork.Commit(true);
                }
                //异常处理
                if (errorMessageList.Any())
                {
                    throw new BusinessException(string.Join(",", errorMessageList.Select(s => s as List<object>).Select(s => s.LastOrDefault().ToString()).ToArray()));
                }
            }
        }
        #endregion
        #endregion

        /// <summary>
        /// Same pattern for inventory adjustment rows (inv_adj) looked up by ADJ_ID, with one
        /// commit per row.
        /// </summary>
        public void BatchInvAdjEditFields(List<InvAdjEditDTO> dtoList, List<string> fieldList
            , List<BatchEditRuleDetailQueryDTO> fieldInfoList = null)
        {
            if (dtoList != null && dtoList.Count > 0 && fieldList != null && fieldList.Count > 0)
            {
                var selectedFields = fieldList.ToArray();
                var crud = _unity.Resolve<CrudRepository<inv_adj>>();
                var unitOfWork = _unity.Resolve<UnitOfWork<scmwmsContext>>();
                var errorMessageList = new List<object>();
                foreach (var dto in dtoList)
                {
                    var diffFields = new List<DifferentFieldValue>();
                    //验证数据库是否存在此单据
                    var inv = crud.GetByID(dto.ADJ_ID);
                    if (inv == null)
                    {
                        //构建错误信息数据
                        errorMessageList.Add(new List<object>() { dto, $"{C.R("库存调整")}{dto.ADJ_ID}{C.R("TradePartner_000002")}" });
                        continue;
                    }
                    //比对修改前和修改后的数据记录修改前后的数据变化（用于记录“调整信息”和日志）
                    diffFields.AddRange(CommonMethod.CompareDiffFields(inv, dto, selectedFields));
                    //将dto有的而表无的字段属性值赋值给表属性（dto,表，忽略相等的字段，前缀）
                    CommonMethod.MapData(dto, inv, null, "", false, false, true, false);
                    //设定取值来源是表还是dto
                    CommonMethod.SetValueByWay(fieldInfoList, diffFields, inv);

                    crud.Update(inv);
                    //提交（事务，服务层）
                    unitOfWork.Commit(true);
                }
                //异常处理
                if (errorMessageList.Any())
                {
                    throw new BusinessException(string.Join(",", errorMessageList.Select(s => s as List<object>).Select(s => s.LastOrDefault().ToString()).ToArray()));
                }
            }
        }
        /// <summary>
        /// Same pattern for inventory move rows (inv_move) looked up by MOVE_ID.
        /// </summary>
        public void BatchInvMoveEditFields(List<InvMoveEditDTO> dtoList, List<string> fieldList
            , List<BatchEditRuleDetailQueryDTO> fieldInfoList = null)
        {
            if (dtoList != null && dtoList.Count > 0 && fieldList != null && fieldList.Count > 0)
            {
                var selectedFields = fieldList.ToArray();
                var crud = _unity.Resolve<CrudRepository<inv_move>>();
                var unitOfWork = _unity.Resolve<UnitOfWork<scmwmsContext>>();
                var errorMessageList = new List<object>();
                foreach (var dto in dtoList)
                {
                    var diffFields = new List<DifferentFieldValue>();
                    //验证数据库是否存在此单据
                    var inv = crud.GetByID(dto.MOVE_ID);
                    if (inv == null)
                    {
                        //构建错误信息数据
                        errorMessageList.Add(new List<object>() { dto, $"{C.R("库存移动")}{dto.MOVE_ID}{C.R("TradePartner_000002")}" });
                        continue;
                    }
                    //比对修改前和修改后的数据记录修改前后的数据变化（用于记录“调整信息”和日志）
                    diffFields.AddRange(CommonMethod.CompareDiffFields(inv, dto, selectedFields));
                    //将dto有的而表无的字段属性值赋值给表属性（dto,表，忽略相等的字段，前缀）
                    CommonMethod.MapData(dto, inv, null, "", false, false, true, false);
                    //设定取值来源是表还是dto
                    CommonMethod.SetValueByWay(fieldInfoList, diffFields, inv);

                    crud.Update(inv);
                    //提交（事务，服务层）
                    unitOfWork.Commit(true);
                }
                //异常处理
                if (errorMessageList.Any())
                {
                    throw new BusinessException(string.Join(",", errorMessageList.Select(s => s as List<object>).Select(s => s.LastOrDefault().ToString()).ToArray()));
                }
            }
        }

        /// <summary>
        /// Same pattern for inventory transfer rows (inv_transfer) looked up by TRANSFER_ID.
        /// </summary>
        public void BatchInvTransferFields(List<InvTransferEditDTO> dtoList, List<string> fieldList
            , List<BatchEditRuleDetailQueryDTO> fieldInfoList = null)
        {
            if (dtoList != null && dtoList.Count > 0 && fieldList != null && fieldList.Count > 0)
            {
                var selectedFields = fieldList.ToArray();
                var crud = _unity.Resolve<CrudRepository<inv_transfer>>();
                var unitOfWork = _unity.Resolve<UnitOfWork<scmwmsContext>>();
                var errorMessageList = new List<object>();
                foreach (var dto in dtoList)
                {
                    var diffFields = new List<DifferentFieldValue>();
                    //验证数据库是否存在此单据号
                    var inv = crud.GetByID(dto.TRANSFER_ID);
                    if (inv == null)
                    {
                        //构建错误信息数据
                        errorMessageList.Add(new List<object>() { dto, $"{C.R("库存转移")}{dto.TRANSFER_ID}{C.R("TradePartner_000002")}" });
                        continue;
                    }
                    //比对修改前和修改后的数据记录修改前后的数据变化（用于记录“调整信息”和日志）
                    diffFields.AddRange(CommonMethod.CompareDiffFields(inv, dto, selectedFields));
                    //将dto有的而表无的字段属性值赋值给表属性（dto,表，忽略相等的字段，前缀）
                    CommonMethod.MapData(dto, inv, null, "", false, false, true, false);
                    //设定取值来源是表还是dto
                    CommonMethod.SetValueByWay(fieldInfoList, diffFields, inv);

                    crud.Update(inv);
                    // Commits this transfer before the next DTO is read.
                    unitOfWork.Commit(true);
                }
                //异常处理
                if (errorMessageList.Any())
                {
                    throw new BusinessException(string.Join(",", errorMessageList.Select(s => s as List<object>).Select(s => s.LastOrDefault().ToString()).ToArray()));
                }
            }
        }
        #region 批量编辑波次单
        /// <summary>
        /// Same pattern for wave rows looked up by WAVE_ID.
        /// </summary>
        public void BatchWaveEditFields(List<DTO.Edit.WaveEditDTO> dtoList, List<string> fieldList
            , List<BatchEditRuleDetailQueryDTO> fieldInfoList = null)
        {
            if (dtoList != null && dtoList.Count > 0 && fieldList != null && fieldList.Count > 0)
            {
                var selectedFields = fieldList.ToArray();
                var crud = _unity.Resolve<CrudRepository<wave>>();
                var unitOfWork = _unity.Resolve<UnitOfWork<scmwmsContext>>();
                var errorMessageList = new List<object>();
                foreach (var dto in dtoList)
                {
                    var diffFields = new List<DifferentFieldValue>();
                    //验证数据库是否存在此波次单
                    var wave = crud.GetByID(dto.WAVE_ID);
                    if (wave == null)
                    {
                        //构建错误信息数据
                        errorMessageList.Add(new List<object>() { dto, $"{C.R("波次单")}{dto.WAVE_ID}{C.R("TradePartner_000002")}" });
                        continue;
                    }
                    //比对修改前和修改后的数据记录修改前后的数据变化（用于记录“调整信息”和日志）
                    diffFields.AddRange(CommonMethod.CompareDiffFields(wave, dto, selectedFields));
                    //将dto有的而表无的字段属性值赋值给表属性（dto,表，忽略相等的字段，前缀）
                    CommonMethod.MapData(dto, wave, null, "", false, false, true, false);
                    //设定取值来源是表还是dto
                    CommonMethod.SetValueByWay(fieldInfoList, diffFields, wave);

                    // The entity's changed fields are saved and committed one wave at a time.
                    crud.Update(wave);
                    //提交（事务，服务层）
                    unitOfWork.Commit(true);
                }
                //异常处理
                if (errorMessageList.Any())
                {
                    throw new BusinessException(string.Join(",", errorMessageList.Select(s => s as List<object>).Select(s => s.LastOrDefault().ToString()).ToArray()));
                }
            }
        }
        #endregion
        #region 批量编辑上架任务明细
        /// <summary>
        /// Same pattern for putaway_task_detail rows, keyed by the DTO's GUID.
        /// </summary>
        public void BatchPutawayTaskDetailEditFields(List<PutawayTaskDetailEditDTO> dtoList, List<string> fieldList
            , List<BatchEditRuleDetailQueryDTO> fieldInfoList = null)
        {
            if (dtoList != null && dtoList.Count > 0 && fieldList != null && fieldList.Count > 0)
            {
                var selectedFields = fieldList.ToArray();
                var crud = _unity.Resolve<CrudRepository<putaway_task_detail>>();
                var unitOfWork = _unity.Resolve<UnitOfWork<scmwmsContext>>();
                var errorMessageList = new List<object>();
                foreach (var dto in dtoList)
                {
                    var diffFields = new List<DifferentFieldValue>();
                    //验证数据库是否存在此单据
                    var putawayTaskDetail = crud.GetByID(dto.GUID);
                    if (putawayTaskDetail == null)
                    {
                        //构建错误信息数据
                        errorMessageList.Add(new List<object>() { dto, $"{C.R("上架任务明细")}{dto.GUID}{C.R("TradePartner_000002")}" });
                        continue;
                    }
                    //比对修改前和修改后的数据记录修改前后的数据变化（用于记录“调整信息”和日志）
                    diffFields.AddRange(CommonMethod.CompareDiffFields(putawayTaskDetail, dto, selectedFields));
                    //将dto有的而表无的字段属性值赋值给表属性（dto,表，忽略相等的字段，前缀）
                    CommonMethod.MapData(dto, putawayTaskDetail, null, "", false, false, true, false);
                    //设定取值来源是表还是dto
                    CommonMethod.SetValueByWay(fieldInfoList, diffFields, putawayTaskDetail);

                    crud.Update(putawayTaskDetail);
                    // One commit per task detail, in list order.
                    unitOfWork.Commit(true);
                }
                //异常处理
                if (errorMessageList.Any())
                {
                    throw new BusinessException(string.Join(",", errorMessageList.Select(s => s as List<object>).Select(s => s.LastOrDefault().ToString()).ToArray()));
                }
            }
        }
        #endregion

        #region 批量编辑货权转移
        /// <summary>
        /// Same pattern for ownership transfer rows (inv_otransfer) looked up by OTRANSFER_ID.
        /// </summary>
        public void BatchInvOtransferFields(List<InvOtransferEditDTO> dtoList, List<string> fieldList
            , List<BatchEditRuleDetailQueryDTO> fieldInfoList = null)
        {
            if (dtoList != null && dtoList.Count > 0 && fieldList != null && fieldList.Count > 0)
            {
                var selectedFields = fieldList.ToArray();
                var crud = _unity.Resolve<CrudRepository<inv_otransfer>>();
                var unitOfWork = _unity.Resolve<UnitOfWork<scmwmsContext>>();
                var errorMessageList = new List<object>();
                foreach (var dto in dtoList)
                {
                    var diffFields = new List<DifferentFieldValue>();
                    //验证数据库是否存在此货权转移
                    var invOtransfer = crud.GetByID(dto.OTRANSFER_ID);
                    if (invOtransfer == null)
                    {
                        //构建错误信息数据
                        errorMessageList.Add(new List<object>() { dto, $"{C.R("货权转移")}{dto.OTRANSFER_ID}{C.R("TradePartner_000002")}" });
                        continue;
                    }
                    //比对修改前和修改后的数据记录修改前后的数据变化
                    diffFields.AddRange(CommonMethod.CompareDiffFields(invOtransfer, dto, selectedFields));
                    //将dto有的而表无的字段属性值赋值给表属性（dto,表，忽略相等的字段，前缀）
                    CommonMethod.MapData(dto, invOtransfer, null, "", false, false, true, false);
                    //设定取值来源是表还是dto
                    CommonMethod.SetValueByWay(fieldInfoList, diffFields, invOtransfer);
                    crud.Update(invOtransfer);
                    // One commit per ownership transfer, in list order.
                    unitOfWork.Commit(true);
                }
                //异常处理
                if (errorMessageList.Any())
                {
                    throw new BusinessException(string.Join(",", errorMessageList.Select(s => s as List<object>).Select(s => s.LastOrDefault().ToString()).ToArray()));
                }
            }
        }
        #endregion
        #region 批量编辑装车单明细表
        /// <summary>
        /// Unlike the other batch edits, this one takes no rule list, so SetValueByWay is never
        /// applied; only the fields copied by MapData change.
        /// </summary>
        public void BatchLoadOrderDetailFields(List<LoadOrderDetailQueryDTO> loadOrderDetailDTOList, List<string> fieldList)
        {
            if (loadOrderDetailDTOList != null && loadOrderDetailDTOList.Any() && fieldList != null && fieldList.Any())
            {
                var selectedFields = fieldList.ToArray();
                // Collects the distinct load ids and line ids so that all candidate rows can be
                // fetched in one query.
                var dtoOrderIds = loadOrderDetailDTOList.Select(x => x.LOAD_ID).Distinct().ToArray();
                var dtoLindIds = loadOrderDetailDTOList.Select(x => x.LINE_ID).Distinct().ToArray();

                var crud = _unity.Resolve<CrudRepository<load_order_detail>>();
                // The query matches any load id with any line id, so it can return extra
                // combinations. For example, pairs (A,1) and (B,2) also fetch (A,2) and (B,1) if
                // those rows exist. .Result blocks until the async query completes.
                var orderList = crud.GetByQueryAsync(x => dtoOrderIds.Contains(x.LOAD_ID) && dtoLindIds.Contains(x.LINE_ID), true).Result;

                var errorMessageList = new List<string>();
                foreach (var dto in loadOrderDetailDTOList)
                {
                    // Picks the row whose load id and line id both match this DTO, which discards
                    // the extra combinations fetched above.
                    var order = orderList.FirstOrDefault(x => x.LOAD_ID == dto.LOAD_ID && x.LINE_ID == dto.LINE_ID);

                    if (order == null)
                    {
                        //构建错误信息数据
                        errorMessageList.Add($"{C.R("LoadingListDetails")}[{C.R("LOAD_ID")}:{dto.LOAD_ID}, {C.R("LINE_ID")}:{dto.LINE_ID}]{C.R("TradePartner_000002")}");
                        continue;
                    }
                    else
                    {
                        var diffFields = new List<DifferentFieldValue>();
                        diffFields.AddRange(CommonMethod.CompareDiffFields(order, dto, selectedFields));
                        //将dto有的而表无的字段属性值赋值给表属性（dto,表，忽略相等的字段，前缀）
                        CommonMethod.MapData(dto, order, null, "", false, false, true, false);
                        crud.Update(order);
                        // Commits each detail row separately through the constructor-held unit of
                        // work.
                        _unitofWork.Commit(true);
                    }
                }
                //异常处理
                if (errorMessageList.Any())
                {
                    throw new BusinessException(string.Join(",", errorMessageList));
                }
            }

        }
        #endregion

        #region 批量编辑表
        /// <summary>
        /// Generic batch edit where T is the entity and D the DTO. primaryKeys are property names
        /// read from D and also used as member names on T. They must be listed in the same order as
        /// T's primary-key columns in the EF model, because GetEditDto builds its column tuple from
        /// the model.
        /// </summary>
        public void BatchEditFields<T, D>(List<D> dtoList, List<string> fieldList, string[] primaryKeys
            , List<BatchEditRuleDetailQueryDTO> fieldInfoList = null, List<SCM.WMS7.Service.OperationLog.UdfOperationInfo> operationInfos = null)
            where T : class, new()
        {
            if (dtoList != null && dtoList.Count > 0 && fieldList != null && fieldList.Count > 0)
            {
                // Logging is switched on only when the caller supplies operation infos.
                var isNeedLog = StringHelper.IsEmpty(operationInfos) ? false : true;

                var selectedFields = fieldList.ToArray();
                var crud = _unity.Resolve<SCM.WMS7.Service.Common.EFEx.WMSCrudRepository>();
                var unitOfWork = _unity.Resolve<SCM.WMS7.Service.Common.EFEx.WMSUnitOfWork>();
                var errorMessageList = new List<object>();

                var sqlParameters = new List<object>();
                // Builds one parameter placeholder tuple per DTO, filling sqlParameters in the
                // same order, so that every target row can be fetched with a single IN query.
                var sqlWhere = BuildSqlWhere(dtoList, primaryKeys, sqlParameters);
                // The result is a query, not a loaded list, so the lookup below is evaluated
                // against it for each DTO.
                var entitys = GetEditDto<T, D>(dtoList, primaryKeys, sqlWhere, sqlParameters.ToArray());
                foreach (var dto in dtoList)
                {
                    // Builds a condition on T matching this DTO's key values, which picks its row
                    // out of the fetched set.
                    var expression = BuildLambda<T, D>(dto, primaryKeys);
                    var entry = entitys.FirstOrDefault(expression.GetExpression());
                    var keyValues = GetPrimaryKeyValue(dto, primaryKeys);

                    var businessId = string.Empty;
                    var operationInfoList = new List<SCM.WMS7.Service.OperationLog.UdfOperationInfo>();
                    //需要记录日志
                    if (isNeedLog)
                    {
                        //业务单号
                        foreach (var item in keyValues)
                        {
                            // Joins the key values with the delimiter. A null value contributes an
                            // empty segment. For example, ("L01", 3) becomes "L01|^|3|^|".
                            businessId += (item != null ? item.ToString() : null) + delimiter;
                        }
                        // Removes the trailing delimiter, so the example becomes "L01|^|3", the
                        // form that AddBatchEditLog later splits.
                        businessId = businessId.Substring(0, businessId.LastIndexOf(delimiter));
                        // Starts from the caller's full list on every iteration, so filtering for
                        // one row never narrows the list used for the next.
                        operationInfoList = operationInfos;
                    }

                    // A DTO with no matching row is recorded with its key values joined by commas
                    // and skipped; no log is written for it.
                    if (entry == null)
                    {
                        //构建错误信息数据
                        errorMessageList.Add(new List<object>() { dto, $"{C.R("单号：")}{string.Join(",", keyValues.Select(x => Convert.ToString(x)))}{C.R("不存在")}" });

                        if (!StringHelper.IsEmpty(operationInfoList))
                        {
                            operationInfoList = operationInfoList.Where(x => x.BussnessId == businessId).ToList();
                        }
                        continue;
                    }

                    var diffFields = new List<DifferentFieldValue>();
                    // Differences are captured before MapData overwrites the entity, then the
                    // per-field rules choose for each field whether the table or the DTO value
                    // wins.
                    diffFields.AddRange(CommonMethod.CompareDiffFields(entry, dto, selectedFields));
                    CommonMethod.MapData(dto, entry, null, "", false, false, true, false);
                    CommonMethod.SetValueByWay(fieldInfoList, diffFields, entry);

                    crud.Update(entry);
                    //日志
                    if (!StringHelper.IsEmpty(operationInfoList))
                    {
                        // Keeps only the operation infos whose business id equals this row's
                        // composite id. A log is written only when such an info exists and at
                        // least one field actually differed.
                        operationInfoList = operationInfoList.Where(x => x.BussnessId == businessId).ToList();
                        if (operationInfoList.Any() && diffFields.Any())
                        {
                            AddBatchEditLog(diffFields, keyValues, operationInfoList);
                        }
                    }
                }
                // Unlike the typed batch edits, all updated rows are committed together here,
                // once, after the loop. Missing rows do not stop the commit, and the exception for
                // them is raised afterwards.
                unitOfWork.Commit();
                //异常处理
                if (errorMessageList.Any())
                {
                    throw new BusinessException(string.Join(",", errorMessageList.Select(s => s as List<object>).Select(s => s.LastOrDefault().ToString()).ToArray()));
                }
            }
        }

        /// <summary>
        /// Writes one log per operation info. Each log text is the optional line id plus the field
        /// differences, wrapped in '#' characters.
        /// </summary>
        private void AddBatchEditLog(List<DifferentFieldValue> differs, object[] ids, List<SCM.WMS7.Service.OperationLog.UdfOperationInfo> operationInfos = null)
        {
            //不需要日志
            if (StringHelper.IsEmpty(operationInfos)) { return; }

            var opLogProcessor = _unity.Resolve<SCM.WMS7.Service.OperationLog.IOperationLogProcessor>();
            // info is declared outside the loop, so text appended for one operation is still in
            // the string written for the next.
            var info = string.Empty;
            foreach (var operation in operationInfos)
            {
                var businessId = operation.BussnessId;
                var mid = string.Empty;
                // A composite id such as "L01|^|3" is split up: BussnessId is rewritten on the
                // caller's object to "L01", and "3" is kept as the line. Only the first two
                // segments are used.
                if (operation.BussnessId.Contains(delimiter))
                {
                    operation.BussnessId = businessId.Split(delimiter)[0];
                    mid = businessId.Split(delimiter)[1];
                }
                //行（为空则默认没有行）
                if (!string.IsNullOrEmpty(mid))
                {
                    // With the example above, the text gains "LINE_ID 3 " before the field
                    // differences.
                    info += $"LINE_ID {mid} ";
                }
                //字段信息
                info += differs.ConvertToString();
                operation.OperationLog = "#" + info + "#";

                opLogProcessor.UdfLog(operation);
            }
        }

        /// <summary>
        /// Builds the row-matching condition by reading each key property from D and appending its
        /// name and value. A key name that D lacks leaves property null and throws on GetValue.
        /// </summary>
        private SCM.WMS7.Service.Common.DefaultLambdaExpression<T> BuildLambda<T, D>(D item, string[] primaryKeys)
        {
            //获取主键数量
            var num = primaryKeys.Length;
            var expressionTool = new SCM.WMS7.Service.Common.DefaultLambdaExpression<T>();
            for (int i = 0; i < num; i++)
            {
                //根据字段名称获取值
                var property = typeof(D).GetProperty(primaryKeys[i]);
                var value = property.GetValue(item);

                expressionTool.Append(property.Name, value);
            }
            return expressionTool;
        }

        /// <summary>
        /// Returns the key values in the same order as primaryKeys. They feed the error messages
        /// and the business id.
        /// </summary>
        private object[] GetPrimaryKeyValue<D>(D item, string[] primaryKeys)
        {
            //获取主键数量
            var num = primaryKeys.Length;

            object[] ids = new object[num];

            for (int i = 0; i < num; i++)
            {
                //根据字段名称获取值
                var property = typeof(D).GetProperty(primaryKeys[i]);
                var value = property.GetValue(item);

                ids[i] = value;
            }
            return ids;
        }

        /// <summary>
        /// Emits one parenthesised placeholder tuple per DTO. Placeholders are numbered by the
        /// running size of sqlParameters so that numbers and values stay aligned.
        /// </summary>
        private List<string> BuildSqlWhere<D>(List<D> dtoList, string[] primaryKeys, List<object> sqlParameters)
        {
            List<string> sqlWhere = new List<string>();
            //获取主键数量
            var num = primaryKeys.Length;
            foreach (var item in dtoList)
            {
                object[] ids = new object[num];
                for (int i = 0; i < num; i++)
                {
                    var value = typeof(D).GetProperty(primaryKeys[i]).GetValue(item);
                    // Example: DTOs ("L01","1") and ("L02","2") give "({0},{1})" and "({2},{3})",
                    // with sqlParameters "L01","1","L02","2".
                    ids[i] = $"{{{sqlParameters.Count}}}";
                    // Every key value is passed as a string; Convert.ToString turns null into an
                    // empty string.
                    sqlParameters.Add(Convert.ToString(value));
                }
                sqlWhere.Add("(" + string.Join(",", ids) + ")");
            }
            return sqlWhere;
        }

        private IQueryable<T> GetEditDto<T, D>(List<D> dtoList, string[] primaryKeys, List<string> sqlWhere, object[] sqlParameters) where T : class, new()
        {
            // Column names and table name come from the EF model for T rather than from
            // primaryKeys, so the order of the model key decides the tuple order.
            var entityType = this._unitofWork.DataContext.Model.FindEntityType(typeof(T));
            var propertieNames = entityType.FindPrimaryKey().Properties.Select(x => x.GetColumnName());

            string fields = string.Join(",", propertieNames);
            string tableName = entityType.GetTableName();

            // Produces, for example, SELECT * FROM tbl WHERE (c1,c2) IN (({0},{1}),({2},{3})).
            // Only the table and column names are spliced into the text; the key values stay in
            // placeholders.
            string sqlText = $"SELECT * FROM {tableName} WHERE ({fields}) IN ({string.Join(",", sqlWhere)})";

            // FromSqlRaw binds each {n} placeholder to the matching entry in sqlParameters as a
            // database parameter.
            var queryData = this._unitofWork.DataContext.Set<T>().FromSqlRaw(sqlText, sqlParameters);

            return queryData;
        }
        #endregion

        /// <summary>
        /// Asks the configuration service to delete lot records for the sku and tag, and reports
        /// the outcome in a SimpleJsonData instead of throwing.
        /// </summary>
        public SimpleJsonData DeleteSkullot(string sku, string tag)
        {
            string transactionId = LogEx.GetTransactionId();
            SimpleJsonData res = new SimpleJsonData();
            res.Flag = true;
            try
            {
                ApiResult<int> result = SCMConfigrationClinet.GetInstance().DeleteSkuLlot(sku, tag);
                // A resultCode of 0 counts as success, and data holds the number of rows deleted.
                if (result.resultCode == 0)
                {
                    //成功
                    res.Msg = C.R(string.Format("成功删除 {0} 条批次数据", result.data));
                }
                else
                {
                    //失败
                    res.Flag = false;
                    // On failure the service message is logged, and the user message carries the
                    // transaction id so the log entry can be found.
                    res.Msg = C.R("成功删除 0 条批次数据[" + transactionId + "]");
                    LogEx.LogInfo("删除sku_llot表中的批次(" + sku + "," + tag + ")失败：" + result.msg);
                }
            }
            catch (Exception e)
            {
                // Exceptions from the call are caught, logged and turned into a failed result, so
                // the caller always gets a response object.
                res.Flag = false;
                res.Msg = C.R("删除sku_llot表中的批次出现异常：" + e.Message + "[" + LogEx.GetTransactionId() + "]");
                LogEx.LogError(e);
            }
            return res;
        }

        /// <summary>
        /// Creates a new load order that copies five header fields from an existing one. Lines are
        /// not copied, and the id returned is whatever AddLoadOrder returns.
        /// </summary>
        public string CopyLoadOrder(string id)
        {
            try
            {
                var crud = _unity.Resolve<CrudRepositoryBase>();
                var loadService = _unity.Resolve<ILoadOrderService>();
                var entity = crud.GetByID<load_order>(id);
                if (entity == null)
                {
                    throw new BusinessException(C.R($"装车单{id}不存在"));
                }
                // Copying is allowed only while the source status equals the name of
                // OrderStatus.New; any other status throws a BusinessException.
                if (entity.LOAD_STATUS != OrderStatus.New.ToString())
                {
                    throw new BusinessException(C.R($"当前装车单状态{id}不是开放状态，不允许进行复制"));
                }
                LoadOrderEditDTO dto = new LoadOrderEditDTO();
                dto.LOAD_MODE = entity.LOAD_MODE;
                dto.CARRIER_ID = entity.CARRIER_ID;
                dto.CARRIER_NAME = entity.CARRIER_NAME;
                dto.TRANSPORT_MODE = entity.TRANSPORT_MODE;
                dto.DELIVERY_DC = entity.DELIVERY_DC;
                return loadService.AddLoadOrder(dto);
            }
            catch (System.Exception)
            {
                // The catch rethrows the exception unchanged, so business errors reach the caller
                // as they were raised.
                throw;
            }
        }
    }
}
