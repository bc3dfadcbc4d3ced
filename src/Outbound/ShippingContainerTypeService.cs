/*
 * Saves and deletes container type records. Both public calls run through RetrunSimpleJsonData,
 * which turns thrown errors into a SimpleJsonData result. Saving first validates the DTO and
 * replaces its description with the text of the matching active "ContainersType" system code. It
 * then inserts a new row when ID is 0 or no row matches, and otherwise copies the fields onto the
 * existing row. Deleting parses a comma-separated ID list. Each write path commits the unit of
 * work once at its end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.Outbound
{
    /// <summary>
    /// 出库装箱类型服务实现
    /// </summary>
    public class ShippingContainerTypeService : BaseService, IShippingContainerTypeService
    {

        /// <summary>
        /// Commit(true) here persists the inserts, updates and batch deletes issued through
        /// _dbContext.
        /// </summary>
        private readonly UnitOfWork<scmwmsContext> _unitofWork;
        private readonly CrudRepositoryBase _dbContext;
        /// <summary>
        /// Starts null, and while it is null CheckParameter reads the codes from the database with
        /// GetSysCodes.
        /// </summary>
        private Dictionary<string, string> ContainersType = null;

        public ShippingContainerTypeService(UnitOfWork<scmwmsContext> unitofWork, CrudRepositoryBase dbContext)
        {
            _unitofWork = unitofWork;
            _dbContext = dbContext;
        }

        /// <summary>
        /// 保存装箱类型
        /// </summary>
        public SimpleJsonData SaveContainerType(ShippingContainerTypeEditDTO data)
        {
            return RetrunSimpleJsonData(() =>
            {
                InsertOrUpdateContainerType(data);
            });
        }

        /// <summary>
        /// 删除装箱类型
        /// </summary>
        public SimpleJsonData DeleteContainerType(string ids)
        {
            return RetrunSimpleJsonData(() =>
            {
                if (string.IsNullOrWhiteSpace(ids))
                {
                    throw new ArgumentException(C.R("删除的ID不能为空！"));
                }
                // Example: "3,,5,3" splits to 3, 5, 3 with the empty entry dropped, then Distinct
                // leaves 3 and 5. A non-numeric entry makes int.Parse throw FormatException, which
                // is not an ArgumentException, so it is logged and reported as an unknown error.
                IEnumerable<int> id = ids.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(int.Parse)
                    .Distinct();
                _dbContext.BatchDelete<shipping_container_type>(x => id.Contains(x.ID));
                _unitofWork.Commit(true);
            });
        }

        private void InsertOrUpdateContainerType(ShippingContainerTypeEditDTO data)
        {
            // CheckParameter also overwrites data.CONTAINER_DESCRIPTION, so both branches store
            // the system-code description, not the one the caller sent.
            var model = CheckParameter(data);
            if (model == null)
            {
                model = AutoMapperTool.Map<ShippingContainerTypeEditDTO, shipping_container_type>(data);
                AutoFillModelData(model);
                _dbContext.Insert(model);
            }
            else
            {
                // On update the container number, code and description, the quantity, UDF1-5 and
                // updater fields are copied.
                AutoFillModelData(data);
                model.SHIPPING_CONTAINER_ID = data.SHIPPING_CONTAINER_ID;
                model.CONTAINER_SYS_CODE = data.CONTAINER_SYS_CODE;
                model.CONTAINER_DESCRIPTION = data.CONTAINER_DESCRIPTION;
                model.SCONTAINER_QTY = data.SCONTAINER_QTY;
                model.UDF1 = data.UDF1;
                model.UDF2 = data.UDF2;
                model.UDF3 = data.UDF3;
                model.UDF4 = data.UDF4;
                model.UDF5 = data.UDF5;
                model.UPDATED_BY = data.UPDATED_BY;
                // The update time comes from the server clock, not from the DTO.
                model.UPDATED_DATE = DateTime.Now;
                _dbContext.Update(model);
            }
            _unitofWork.Commit(true);
        }

        private shipping_container_type CheckParameter(ShippingContainerTypeEditDTO data)
        {
            if (data == null)
            {
                throw new ArgumentException(C.R("Outbound_001255"));
            }
            if (string.IsNullOrWhiteSpace(data.SHIPPING_CONTAINER_ID))
            {
                throw new ArgumentException(C.R("CONTAINER_NUMBER_CANNOT_EMPTY"));
            }
            if (string.IsNullOrWhiteSpace(data.CONTAINER_SYS_CODE))
            {
                throw new ArgumentException(C.R("Outbound_001256"));
            }
            // Maps each active code to its Chinese description.
            var containersType = ContainersType ?? GetSysCodes("ContainersType");
            // Example: a CONTAINER_SYS_CODE of "X" that is missing from the map fails with the
            // Outbound_001257 message formatted with "X".
            if (!containersType.Keys.Contains(data.CONTAINER_SYS_CODE))
            {
                throw new ArgumentException(string.Format(C.R("Outbound_001257"), data.CONTAINER_SYS_CODE));
            }
            data.CONTAINER_DESCRIPTION = containersType[data.CONTAINER_SYS_CODE];
            // ID 0 means a new record; any other ID looks up the existing row by ID, and a miss
            // falls back to insert.
            if (data.ID == 0)
            {
                return null;
            }
            return _dbContext.Get<shipping_container_type>(x => x.ID == data.ID, false);
        }

        /// <summary>
        /// An ArgumentException message is returned as it is. Any other exception is logged, and
        /// the log transaction id is appended to the message so the failure can be found in the
        /// log.
        /// </summary>
        private SimpleJsonData RetrunSimpleJsonData(Action func)
        {
            var result = new SimpleJsonData { Flag = true };
            try
            {
                func();
            }
            catch (ArgumentException ex)
            {
                result.Flag = false;
                result.Msg = ex.Message;
            }
            catch (Exception ex)
            {
                string transactionId = LogEx.GetTransactionId();
                LogEx.LogError(ex);
                result.Flag = false;
                result.Msg = C.R("未知异常：" + ex.Message + "；日志ID：[" + transactionId + "]");
            }
            return result;
        }

        private Dictionary<string, string> GetSysCodes(string codeType)
        {
            if (string.IsNullOrWhiteSpace(codeType))
            {
                return new Dictionary<string, string>();
            }
            // Grouping on code plus description merges duplicate rows. If one SYS_CODE has two
            // different descriptions, ToDictionary throws ArgumentException, and the wrapper
            // reports that as a plain failure message.
            return _dbContext.GetByQuery<sys_code_detail>(x => codeType.Equals(x.SYS_CODE_TYPE) && "Y".Equals(x.IS_ACTIVE), true, true)
                .GroupBy(x => new { x.SYS_CODE, x.SYS_CODE_DESCR_CH })
                .Select(x => new { x.Key.SYS_CODE, x.Key.SYS_CODE_DESCR_CH })
                .ToDictionary(x => x.SYS_CODE, x => x.SYS_CODE_DESCR_CH);
        }
    }
}
