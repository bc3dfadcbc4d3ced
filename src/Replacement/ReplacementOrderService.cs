/*
 * Creates, edits, lists and deletes replacement orders through the repository and unit of work
 * resolved from the work context. Create numbers a new order, sets it to New and inserts it. Edit
 * loads the order by id, checks that it exists and is still editable, maps the DTO onto it and
 * commits. Delete runs the same status check for each id and removes the order together with its
 * details. The loaded order sits in a field that SetParam, Edit and Delete all overwrite, so the
 * check methods act on whichever order was loaded last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.Framework;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Dapper.Request;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service.Replacement
{
    public class ReplacementOrderService : BaseService, IReplacementOrderService
    {
        private IWmsWorkContext _unity;
        private BaseDataServiceEx _baseDataEx;
        private CrudRepositoryBase _crud;
        private UnitOfWork<scmwmsContext> _unitofWork;
        private NextNumGenService _nextNumberGenService;
        private WHConfigQueryDTO _whModel;
        private replacement_order _replacementOrder;

        /// <summary>
        /// CheckStatus throws for any status not in this list.
        /// </summary>
        private List<int> _cannotEditStatus;
        private SysCodeSetting _replacementOrderStatus;
        private SysCodeSetting _replacementType;
        /// <summary>
        /// 当前ID
        /// </summary>
        private string _replacementId;

        /// <summary>
        /// The context's repository, unit of work, number generator and warehouse, and the status codes the
        /// methods below use (no one else sets these fields); as elsewhere in the tree only a New order may be edited.
        /// </summary>
        public ReplacementOrderService(IWmsWorkContext unity)
        {
            _unity = unity;
            _baseDataEx = unity.Resolve<BaseDataServiceEx>();
            _crud = unity.Resolve<CrudRepositoryBase>();
            _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            _nextNumberGenService = unity.Resolve<NextNumGenService>();
            _whModel = CommonMethod.GetWh(unity);
            _cannotEditStatus = new List<int> { ReplacementOrderStatus.New };
            _replacementOrderStatus = new SysCodeSetting(SysCodeSetting.REPLACEMENT_ORDER_STATUS, unity);
            _replacementType = new SysCodeSetting(SysCodeSetting.REPLACEMENT_TYPE, unity);
        }
        /// <summary>
        /// 设置参数
        /// </summary>
        public void SetParam(string replacementId)
        {
            _replacementId = replacementId;
            // Changing the id drops the cached order, so an order loaded for the previous id is
            // not used.
            this.Reset();

        }
        public void SetParam(replacement_order replacementOrder)
        {
            // Sets the order that CheckExist and CheckStatus use directly; _replacementId stays
            // unchanged.
            _replacementOrder = replacementOrder;
        }
        /// <summary>
        /// 重置缓存的实体
        /// </summary>
        private void Reset()
        {
            _replacementOrder = null;
        }

        /// <summary>
        /// 搜索功能
        /// </summary>
        public List<replacement_order> Search(SearchParameters searchParameters)
        {
            // The page is materialised with ToList.
            return _crud.GetByPage<replacement_order>(searchParameters, "", false).ToList();
        }

        /// <summary>
        /// 根据ID获取数据模型
        /// </summary>
        public replacement_order GetModelById(string replacementId)
        {

            return _crud.GetByID<replacement_order>(replacementId);
        }

        /// <summary>
        /// 创建补货单
        /// </summary>
        public string Create(ReplacementOrderEditDTO editDto)
        {
            //自动生成ID
            editDto.REPLACEMENT_ORDER_ID = _nextNumberGenService.GenNextNumStr("REPLACEMENT_ORDER", _whModel);
            // Any id or status on the incoming DTO is overwritten: the id comes from the
            // REPLACEMENT_ORDER number sequence for the current warehouse, and the status is
            // always New.
            editDto.REPLACEMENT_ORDER_STATUS = ReplacementOrderStatus.New;
            CommonMethod.AutoFillModelData(editDto, _unity, true);
            // Set after AutoFillModelData, so the warehouse name replaces any value the DTO
            // carried.
            editDto.LOGISTICS_CENTER = _whModel.WH_NAME;
            var model = WmsAutoMapper.Mapper.Map<ReplacementOrderEditDTO, replacement_order>(editDto, new replacement_order());
            _crud.Insert<replacement_order>(model);
            // The insert is written on commit, and the generated id is returned to the caller.
            _unitofWork.Commit();
            return editDto.REPLACEMENT_ORDER_ID;
        }



        /// <summary>
        /// 保存方法
        /// </summary>
        /// <param name="editDto"></param>
        public void Edit(ReplacementOrderEditDTO editDto)
        {
            _replacementId = editDto.REPLACEMENT_ORDER_ID;
            // Order matters here: CheckStatus reads _replacementOrder, so the order must be loaded
            // and checked for null first.
            SetOrder();
            CheckExist();
            CheckStatus();
            // Unlike Create, an existing LOGISTICS_CENTER is kept; only an empty one falls back to
            // the warehouse name.
            if (string.IsNullOrEmpty(editDto.LOGISTICS_CENTER))
            {
                editDto.LOGISTICS_CENTER = _whModel.WH_NAME;
            }
            // Maps onto the loaded entity in place. No explicit update call follows, so the commit
            // is what saves the changes.
            WmsAutoMapper.Mapper.Map(editDto, _replacementOrder);
            CommonMethod.AutoFillModelData(_replacementOrder, _unity, true);

            _unitofWork.Commit();

        }



        /// <summary>
        /// 删除方法
        /// </summary>
        /// <param name="replacementIdIds"></param>
        /// <returns></returns>
        public List<SyncResult> Delete(List<string> replacementIdIds)
        {
            List<SyncResult> result = new List<SyncResult>();
            foreach (var id in replacementIdIds)
            {
                try
                {
                    // Each id's order overwrites the shared _replacementOrder field before the
                    // status check.
                    _replacementOrder = _crud.GetByID<replacement_order>(id);
                    CheckStatus();
                    // Details are deleted before the header, and each id commits on its own, so
                    // earlier deletions stay when a later id fails.
                    _crud.BatchDelete<replacement_order_detail>(n => n.REPLACEMENT_ORDER_ID == id);
                    _crud.Delete<replacement_order>(id);
                    _unitofWork.Commit();
                    result.Add(new SyncResult { IS_OK = "Y", DATA_ID = id });
                }
                catch (Exception ex)
                {
                    // Any exception, including the BusinessException from CheckStatus, is recorded
                    // with IS_OK "N" and its message, and the loop moves on to the next id.
                    result.Add(new SyncResult { IS_OK = "N", DATA_ID = id, ERROR_MSG = ex.Message });

                }
            }
            return result;
        }


        /// <summary>
        /// 检查是否存在
        /// </summary>
        public void CheckExist()
        {
            if (_replacementOrder == null)
            {
                // Thrown when no order was loaded.
                throw new BusinessException(("Outbound_000006").R());
            }
        }
        /// <summary> 
        /// 检查是否可编辑
        /// </summary>
        public void CheckStatus()
        {
            // GetValueOrDefault turns a null status into 0.
            int status = _replacementOrder.REPLACEMENT_ORDER_STATUS.GetValueOrDefault();
            if (!_cannotEditStatus.Contains(status))
            {
                throw new BusinessException(string.Format(("Replacement_000569").R(), _replacementOrder.REPLACEMENT_ORDER_ID,
                    _replacementOrderStatus.GetDetailName(_replacementOrder.REPLACEMENT_ORDER_ID)));
            }
        }


        /// <summary>
        /// 设置当前
        /// </summary>
        private void SetOrder()
        {
            // Loads by _replacementId, so the id must be set first, as Edit does.
            _replacementOrder = GetModelById(_replacementId);
        }

    }
}
