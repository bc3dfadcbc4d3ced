/*
 * Maintains customer_container rows, each linking a customer to a container type with volume and
 * weight limits. Save and Import both go through InsertOrUpdate, which looks for a row with the
 * same CUSTOMER_ID and CONTAINER_SYS_CODE. Only a new row is validated against the customer table
 * and the "ContainersType" code details before it is inserted. An existing row has its limits,
 * remark and UDFs overwritten. Found codes are cached in instance fields, and each insert, update
 * or delete commits at once, so an import saves row by row.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.Framework.WebApp;
using Quantum.Framework.WebApp.Util.MqHelper;
using SCM.Contract.RoleManage.DTO.Query;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework.WebApp.Util;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.Framework;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 客户容器关联
    /// </summary>
    public class CustomerContainerService : BaseService, ICustomerContainerService
    {
        /// <summary>
        /// Unit of work whose Commit(true) follows every single insert, update and batch delete in
        /// this class.
        /// </summary>
        private readonly UnitOfWork<scmwmsContext> _unitofWork;
        private readonly CrudRepositoryBase _dbContext;
        /// <summary>
        /// Customer IDs already confirmed to exist. Entries are never removed, so an ID stays
        /// accepted for this instance's lifetime without a new lookup.
        /// </summary>
        private readonly HashSet<string> customerCodes;
        /// <summary>
        /// Container codes already confirmed to exist. A code is added here only after its row has
        /// been stored in containerDetails, so the later dictionary lookup by that code always
        /// finds an entry.
        /// </summary>
        private readonly HashSet<string> containerCodes;
        private readonly Dictionary<string, sys_code_detail> containerDetails = new Dictionary<string, sys_code_detail>();
        public CustomerContainerService(UnitOfWork<scmwmsContext> unitofWork, CrudRepositoryBase dbContext)
        {
            _unitofWork = unitofWork;
            _dbContext = dbContext;
            customerCodes = new HashSet<string>();
            containerCodes = new HashSet<string>();
        }
        /// <summary>
        /// 保存客户容器关联
        /// </summary>
        /// <param name="dto"></param>
        /// <returns></returns>
        public SimpleJsonData Save(CustomerContainerEditDTO dto)
        {
            // Flag starts true and is set false only in the catch. On failure the message becomes
            // "[" + transaction ID + "]" + the exception message.
            SimpleJsonData result = new SimpleJsonData
            {
                Flag = true
            };
            try
            {
                InsertOrUpdate(dto);
            }
            catch (Exception ex)
            {
                var tcoken = Quantum.FrameWorkCore.Log.LogEx.GetTransactionId();
                Quantum.FrameWorkCore.Log.LogEx.LogError(ex);
                result.Flag = false;
                result.Msg = "[" + tcoken + "]" + ex.Message;
            }
            return result;
        }
        /// <summary>
        /// 导入客户容器关联
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public List<object> Import(List<object> data)
        {
            // Collects only failures. Each entry is a two-item list of the original item and the
            // exception message, so an empty result means every item was saved. Because each item
            // commits on its own, items before and after a failing one stay saved.
            List<object> result = new List<object>();           
            var tcoken = Quantum.FrameWorkCore.Log.LogEx.GetTransactionId();
            foreach (var item in data)
            {
                try
                {
                    InsertOrUpdate(item as CustomerContainerEditDTO);
                }
                catch (Exception ex)
                {
                    Quantum.FrameWorkCore.Log.LogEx.LogError(ex);
                    result.Add(new List<object>()
                    {
                        item,
                        ex.Message
                    });
                }
            }
            return result;
        }
        /// <summary>
        /// Returns an empty DTO rather than null when no row has this ID.
        /// </summary>
        public CustomerContainerEditDTO QueryById(int Id)
        {
            var entity = _dbContext.GetByID<customer_container>(Id);
            if (entity != null)
            {
                return entity.Map<customer_container, CustomerContainerEditDTO>();
            }
            return new CustomerContainerEditDTO();
        }
        /// <summary>
        /// 查询客户容器关联
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<CustomerContainerQueryDTO> Query(SearchParameters searchParameters)
        {
            // A null or empty page gives an empty list, so callers never receive null.
            var list = _dbContext.GetByPage<customer_container>(searchParameters, "", true)?.ToList();
            if (list == null || !list.Any())
            {
                return new List<CustomerContainerQueryDTO>();
            }
            return list.Map<List<customer_container>, List<CustomerContainerQueryDTO>>();
        }
        /// <summary>
        ///  删除客户容器关联
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        public SimpleJsonData Delete(string ids)
        {
            SimpleJsonData result = new SimpleJsonData
            {
                Flag = true
            };
            try
            {
                // Parses the ID string and throws for bad input, which the catch turns into a
                // failed result.
                var arr=CheckData(ids);
                // Deletes all rows whose ID is in the parsed set in one batch. The commit follows
                // only if the batch call does not throw.
                _dbContext.BatchDelete<customer_container>(x => arr.Contains(x.ID));
                _unitofWork.Commit(true);
            }
            catch (Exception ex)
            {
                var tcoken = Quantum.FrameWorkCore.Log.LogEx.GetTransactionId();
                Quantum.FrameWorkCore.Log.LogEx.LogError(ex);
                result.Flag = false;
                result.Msg = "[" + tcoken + "]" + ex.Message;
            }
            return result;
        }
        /// <summary>
        /// 新增、修改客户容器关联
        /// </summary>
        /// <param name="dto"></param>
        private void InsertOrUpdate(CustomerContainerEditDTO dto)
        {
            // The update path skips CheckData, so an existing row's codes are not rechecked and
            // its CONTAINER_DESCRIPTION is not refreshed. The lookup has already matched both key
            // fields.
            var entity = Query(dto);
            if (entity == null)
            {
                // Must run before Insert, because it sets CONTAINER_DESCRIPTION on the DTO that
                // Insert then maps into the new row.
                CheckData(dto);
                Insert(dto);
            }
            else
            {
                Update(entity, dto);
            }
        }
        /// <summary>
        /// 新增数据
        /// </summary>
        /// <param name="dto"></param>
        private void Insert(CustomerContainerEditDTO dto)
        {
            // Maps the validated DTO, fills its audit fields from BaseService, inserts it and
            // commits immediately.
            var entity = dto.Map<CustomerContainerEditDTO, customer_container>();
            AutoFillModelData(entity);
            _dbContext.Insert<customer_container>(entity);
            _unitofWork.Commit(true);
        }
        /// <summary>
        /// 更新数据
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="dto"></param>
        private void Update(customer_container entity, CustomerContainerEditDTO dto)
        {
            // The audit fill is applied to the DTO, and only its UPDATED_BY is copied to the
            // entity. UPDATED_DATE is taken from the local clock. The key fields and the
            // description keep their stored values.
            AutoFillModelData(dto);
            entity.VOLUME_LIMIT = dto.VOLUME_LIMIT;
            entity.WEIGHT_LIMIT = dto.WEIGHT_LIMIT;
            entity.REMARK = dto.REMARK;
            entity.UDF1 = dto.UDF1;
            entity.UDF2 = dto.UDF2;
            entity.UDF3 = dto.UDF3;
            entity.UDF4 = dto.UDF4;
            entity.UDF5 = dto.UDF5;
            entity.UPDATED_BY = dto.UPDATED_BY;
            entity.UPDATED_DATE = DateTime.Now;
            _dbContext.Update<customer_container>(entity);
            _unitofWork.Commit(true);
        }
        /// <summary>
        /// 查询数据
        /// </summary>
        /// <param name="dto"></param>
        /// <returns></returns>
        private customer_container Query(CustomerContainerEditDTO dto)
        {
            // Matches on the customer and container-code pair. If several rows match, the first
            // one returned is updated.
            var query = _dbContext.GetByQuery<customer_container>(x => x.CUSTOMER_ID == dto.CUSTOMER_ID && x.CONTAINER_SYS_CODE == dto.CONTAINER_SYS_CODE, true);
            if (query == null)
            {
                return null;
            }
            return query.FirstOrDefault();
        }
        /// <summary>
        /// 检测数据
        /// </summary>
        /// <param name="dto"></param>
        /// <exception cref="ArgumentException"></exception>
        private void CheckData(CustomerContainerEditDTO dto)
        {
            // Checks run in order: customer ID present, customer exists, container code present,
            // code exists. Each check throws ArgumentException with a message, which Save and
            // Import report to the caller.
            if (string.IsNullOrEmpty(dto.CUSTOMER_ID))
            {
                throw new ArgumentException("客户代码不能为空");
            }
            if (!customerCodes.Contains(dto.CUSTOMER_ID))
            {
                var customer = _dbContext.GetByID<customer>(dto.CUSTOMER_ID);
                if (customer == null)
                {
                    throw new ArgumentException("客户代码不存在");
                }
                customerCodes.Add(dto.CUSTOMER_ID);
            }
            if (string.IsNullOrEmpty(dto.CONTAINER_SYS_CODE))
            {
                throw new ArgumentException("容器类型代码不能为空");
            }
            if (!containerCodes.Contains(dto.CONTAINER_SYS_CODE))
            {
                // Looks up the code detail by the fixed group "ContainersType" together with the
                // container code.
                var sysDetail= _dbContext.GetByID<sys_code_detail>("ContainersType", dto.CONTAINER_SYS_CODE);
                if (sysDetail == null)
                {
                    throw new ArgumentException("容器类型代码不存在");
                }
                // The looked-up row is kept so that later links with the same code get the same
                // description.
                containerDetails[dto.CONTAINER_SYS_CODE] = sysDetail;
                containerCodes.Add(dto.CONTAINER_SYS_CODE);
            }
            // Overwrites any description the caller sent with the stored SYS_CODE_DESCR_CH of that
            // container type.
            dto.CONTAINER_DESCRIPTION = containerDetails[dto.CONTAINER_SYS_CODE].SYS_CODE_DESCR_CH;
        }
        /// <summary>
        /// 检测数据
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException"></exception>
        /// <exception cref="ArgumentException"></exception>
        private HashSet<int> CheckData(string ids)
        {
            if (string.IsNullOrEmpty(ids))
            {
                throw new ArgumentNullException();
            }
            // Blank entries are dropped before parsing, and int.Parse throws for any other
            // non-number. For example, "3,,5,3" gives [3,5,3] and then the set {3,5}, while "1,a"
            // throws a FormatException.
            int[] arr = Array.ConvertAll(ids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries), p => int.Parse(p));
            // Reached with an empty array when the string holds only commas, such as ",,".
            if (!arr.Any())
            {
               throw new ArgumentException("传入的参数有误！");
            }
            return new HashSet<int>(arr);
        }
    }
}
