/*
 * Scheduled job that finds new receipts marked for palletizing and tries to palletize each one
 * automatically. Execute runs validation, then InitData, then Handle, then SendMessage. InitData
 * adds extra conditions (non-zero expected quantity and an optional creation-date window) to
 * _conditionItems, which the base class gets through ConditionItemExtend, alongside the fixed
 * filters from BuildSearch. A BusinessException from any step is written to the error log and
 * skips the remaining steps, including SendMessage.
 */
using Quantum.Applications;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.StandardLibrary;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Cloud.DTO;
using SCM.Contract.ConvertValue;
using SCM.Contract.Log.DTO;
using Quantum.FrameWorkCore.Utility;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.CustomsDeclaration.DALVAVEX;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ALTARIX;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Extension;
using SCM.WMS7.Service.CustomsDeclaration.Dalvavex;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Jobs
{
    /// <summary>
    /// 自动组盘
    /// </summary>
    public partial class AutoPalletizedService : BaseJobService<AutoPalletizedRequestDTO>
    {
        private int _days;
        private List<ConditionItem> _conditionItems;
        private List<string> _receiptIds;
        public AutoPalletizedService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            _conditionItems = new List<ConditionItem>();
        }

        protected override List<ConditionItem> ConditionItemExtend => _conditionItems;

        /// <summary>
        /// Fixed filters: the requested receipt type, status New and the palletized flag set to Y.
        /// </summary>
        protected override Dictionary<string, object> BuildSearch()
        {
            return new Dictionary<string, object>()
            {
                {nameof(rcv_receipt_header.RECEIPT_TYPE_SC), _requestParam.ORDER_TYPE_SC },
                {nameof(rcv_receipt_header.RECEIPT_STATUS_SC), OrderStatus.New },
                { nameof(rcv_receipt_header.IS_RECEIPT_PALLETIZED)  , "Y"}
            };
        }

        public override void Execute()
        {
            try
            {
                ValidateParameter();
                InitData();
                Handle();
                SendMessage();
            }
            catch (BusinessException ex)
            {
                // Only BusinessException is caught here; any other exception type goes on to the
                // caller.
                AddErrorLog(ex.Message);
            }
        }

        /// <summary>
        /// 逐单自动组盘, 每单单独提交
        /// </summary>
        protected override void Handle()
        {
            // The receipt ids are collected first, and each receipt is then handled one at a time.
            _receiptIds = _repo.GetByPage<rcv_receipt_header>(BuildSearchParameters<rcv_receipt_header>(), GetSqlWhereValue(), true).Select(x => x.RECEIPT_ID).ToList();
            if (_receiptIds.IsEmpty())
            {
                throw new BusinessException(C.R("没有查询到符合条件的入库单"));
            }
            var service = Unity.Resolve<Common.ApplicationService.ReceiptPalletizedAppService>();
            // The result of each call is added to the JSON log; a BusinessException thrown for one
            // receipt ends the loop for the receipts after it.
            _receiptIds.ForEach(receiptId => AddJsonLog(service.AutoPalletizedAsPossible(receiptId)));
        }

        /// <summary>
        /// Must run before Handle, because the query built in Handle reads the conditions added
        /// here.
        /// </summary>
        private void InitData()
        {
            _conditionItems.Add(new ConditionItem
            {
                Field = nameof(rcv_receipt_header.TOTAL_EXPECTED_QTY),
                Method = QueryMethod.Neq,
                Value = 0
            });
            // An empty SELECT_DAYS means no date limit; for example, "7" keeps receipts created on
            // or after midnight seven days before today.
            if (!string.IsNullOrEmpty(_requestParam.SELECT_DAYS))
            {
                if (int.TryParse(_requestParam.SELECT_DAYS, out _days))
                {
                    _conditionItems.Add(new ConditionItem
                    {
                        Field = nameof(rcv_receipt_header.CREATED_DATE),
                        Method = QueryMethod.Gte,
                        Value =DateTime.Now.Date.AddDays(-_days)
                    });
                }
                else
                {
                    throw new BusinessException("参数SELECT_DAYS转换失败，只能维护整数");
                }                
            }
        }
    }
}
