/*
 * Creates case records for rows produced by the order-level generator, one receipt line group at a
 * time, by driving a ReceivingInvLpnDetailProcess in case-only mode. Exceute regroups the rows by
 * the line key held in RDH_UDF4, initialises the case process again for each group and then clears
 * RDH_UDF4 on every row.
 */
using Autofac;
using AutoMapper;
using Newtonsoft.Json;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WMS7.IService.ContractEnumBase;
using SCM.Contract.WMS7.IService.ContractServiceBase;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Search;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.Validation;
using SCM.WMS7.Service.Common.Processor.Validation.Standard;
using SCM.WMS7.Service.Common.Processor.Validation.Standard.Receipt;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;

namespace SCM.WMS7.Service.CustomsDeclaration.SYDATEC
{
    public class ReceivingOrderInvLpnDetailProcess : IDataProcessor<receipt_detail_history>
    {
        ReceivingInvLpnDetailProcess caseProcess;
        ISkuPackService packInfo;
        bool isSplitCase;
        bool isGenerateCaseInner;

        public ReceivingOrderInvLpnDetailProcess(ReceivingInvLpnDetailProcess caseProcess, ISkuPackService packInfo)
        {
            this.caseProcess = caseProcess;
            this.packInfo = packInfo;
            // Create-only mode makes the wrapped process's own Exceute skip the equipment update.
            caseProcess.SetCreateInvCaseOnly();
        }

        void GenerateLpnDetail(lpn_detail invCase, receipt_detail_history d)
        {
            //自动生成LPN_DUDF2为批次属性01
            invCase.LPN_DUDF2 = d.LOT_ATTR01;
        }

        /// <summary>
        /// Must be called before Exceute; both flags apply to every group.
        /// </summary>
        public void Init(bool isSplitCase, bool isGenerateCaseInner)
        {
            this.isSplitCase = isSplitCase;
            this.isGenerateCaseInner = isGenerateCaseInner;
        }

        public void Exceute(List<receipt_detail_history> data)
        {            
           // RDH_UDF4 holds the first receipt line id of each generated group. Calling
           // CreateInvCaseDetail directly bypasses the wrapped process's KEY_LOT check.
           foreach (var g in data.GroupBy(n => n.RDH_UDF4))
            {
                var d = g.First(); 
                var isGenerateInnerPack = isGenerateCaseInner;
                // Inner cases are requested only when enabled and the group's pack defines an
                // inner pack, so the wrapped process is never asked to divide by an inner pack
                // that does not exist.
                if (isGenerateInnerPack)
                {
                    packInfo.Init(d.PACK_ID);
                    isGenerateInnerPack = packInfo.InnerPack != null;
                }
                caseProcess.Init(isSplitCase, d.LPN_ID, isGenerateInnerPack);
                caseProcess.CreateInvCaseDetail(g.ToList());
            }
            // Cleared only after every group is processed, because the grouping above depends on
            // it.
            foreach (var d in data)
                d.RDH_UDF4 = null; //清理掉特定业务约束字段
        }
    }
}
