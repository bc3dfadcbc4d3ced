/*
 * Handles an emergency release of QC stock. Init stores the request and loads the selected QC
 * lines; Init must be called first, because every other member reads processDTO. Valida rejects an
 * empty QC id, empty line ids or lines that no longer exist. QcEmergencyUse tags each loaded line
 * as an emergency and saves it. Exceute marks a QC history row as Hold.
 */
using AutoMapper;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Helpers;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.CustomsDeclaration.SYDATEC;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.SYDATEC
{
    /// <summary>
    /// 调整库存紧急放行处理
    /// </summary>
    public class QcReplenishmentProcess : Common.Processor.IRequestProcessor<qc_detail_history>
    {
        #region construct
        public void Init(QcEmergencyUseEditDTO processDTO)
        {
            this.processDTO = processDTO;
            // Because Get returns a list and never null, the QcDetails property afterwards returns
            // this same list rather than running its own query.
            this.qcDetails = Get(processDTO);
        }
        #endregion

        #region variables
        private QcEmergencyUseEditDTO processDTO;

        private IWmsWorkContext unity;

        private CrudRepositoryBase _repo;


        public QcReplenishmentProcess(IWmsWorkContext unity)
        {
            this.unity = unity;
            this._repo = unity.Resolve<CrudRepositoryBase>();
        }
        private List<Model.Models.qc_detail> qcDetails;

        #endregion
        public virtual void Valida()
        {
            // The message is prefixed with the property name "QC_ID".
            CheckIdExsit(nameof(processDTO.QC_ID), processDTO.QC_ID);
            CheckLineIdExist("行号不能为空", processDTO.LINE_IDS);
            CheckQcDetailExist();
         }
        #region properties

        public List<SCM.WMS7.Model.Models.qc_detail> QcDetails
        {
            get
            {
                // This query runs only when Init has not been called; after Init, the list loaded
                // there is returned.
                if (this.qcDetails == null)
                {
                    this.qcDetails = this._repo.GetQueryableByQuery<SCM.WMS7.Model.Models.qc_detail>(a => a.QC_ID == processDTO.QC_ID && processDTO.LINE_IDS.Contains(a.LINE_ID), true).ToList();
                }
                return this.qcDetails;
            }
        }

        private List<Model.Models.qc_detail> Get(QcEmergencyUseEditDTO processDTO)
        {
            return _repo.GetQueryableByQuery<SCM.WMS7.Model.Models.qc_detail>(a => a.QC_ID == processDTO.QC_ID && processDTO.LINE_IDS.Contains(a.LINE_ID), false).ToList();
        }
        #endregion

        #region methods
        private void CheckQcDetailExist()
        {
            // An empty match means the lines were deleted or never existed for this QC, so
            // validation stops here.
            if (this.QcDetails.IsEmpty())
            {
                throw new BusinessException("数据不存在或已删除");
            }
        }
        private void CheckDecimalExist(string name, decimal v)
        {
            if (v <= 0)
            {
                throw new BusinessException($"{name}:数量必须大于0");
            }
        }

        private void CheckIdExsit(string name, string v)
        {
            if (v.IsEmpty())
            {
                // An empty id is rejected before any query that filters on it.
                throw new NotImplementedException($"{name}:不能为空");
            }
        }

        /// <summary>
        /// 检查行号列表是否存在
        /// </summary>
        /// <param name="name"></param>
        /// <param name="v"></param>
        private void CheckLineIdExist(string name, decimal[] v)
        {
            if (v.IsEmpty())
            {
                throw new NotImplementedException($"{name}:不能为空");
            }
        }

        /// <summary>
        /// 校验质检量
        /// </summary>
        public void CheckQcExpectedQty()
        {
            // A request without EXPECTED_QTY counts as 0 and so never exceeds the remaining
            // quantity.
            decimal qcExpectedQty = processDTO.EXPECTED_QTY.GetValueOrDefault();
            // The remaining quantity is expected minus already-QC'd across the selected lines; for
            // lines with 10/4 and 5/5 it is 6, so a request for 7 throws.
            var unQcQty = QcDetails.Sum(s => s.EXPECTED_QTY - s.QCD_QTY);

            if (qcExpectedQty > unQcQty && unQcQty != null)
            {
                throw new BusinessException(C.R("质检量不能大于预期量"));
            }
        }

        public void QcEmergencyUse()
        {
            // Tags the lines loaded by Init, so Init must have run; the tag is written into
            // QCD_UDF9 and each line is saved through the repository.
            qcDetails.ForEach(f =>
            {
                f.QCD_UDF9 = "紧急";
                _repo.Update(f);
            });
        }

        /// <summary>
        /// 质检单结果方法
        /// </summary>
        /// <param name="data"></param>
        public void QcResultHold(qc_detail_history data)
        {
            // Hold keeps the released stock flagged until QcReplenishmentConfirmProcess later sets
            // the result to Normal.
            data.QC_RESULT_SC = SkuPropertyType.Hold.ToString();
        }

        public void Exceute(qc_detail_history data)
        {
            QcResultHold(data);
        }
        #endregion
    }
}
