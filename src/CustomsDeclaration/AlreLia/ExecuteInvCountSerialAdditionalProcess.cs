/*
 * Validates and runs one serial-number inventory count entry. Init stores the DTO and throws a
 * BusinessException when the count quantity is zero or negative or when any serial number appears
 * more than once. Exceute then passes the DTO unchanged to InvCountSerialProcess.Execute.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.CustomsDeclaration.AlreLia;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service.CustomsDeclaration.AlreLia
{
    public class ExecuteInvCountSerialAdditionalProcess : ICommandProcessor
    {
        private InvCountSerialProcess process;
        private InvCountExecSerialDTO dto;

        public ExecuteInvCountSerialAdditionalProcess(InvCountSerialProcess process)
        {
            this.process = process;
        }

        public void Init(InvCountExecSerialDTO dto)
        {
            this.dto = dto;       
            CheckCountQty(dto.CountQty);
            CheckSerialNoDuplicate(dto.SerialNos);
        }

        private void CheckCountQty(decimal countQty)
        {
            if (countQty<=0)
            {
                throw new BusinessException(
                   string.Format(C.R("盘点数量必须大于0")));
            }
        }

        private void CheckSerialNoDuplicate(List<string> serialNos)
        {
            // Groups by exact string value with the default comparer, so only identical entries
            // count as duplicates. For example, A, B, A reports A, and each duplicate is listed
            // once however often it repeats.
            var duplicatedSn = serialNos
                                .GroupBy(n => n)
                                .Where(n => n.Count() > 1)
                                .Select(n => n.Key)
                                .ToList();
            if (duplicatedSn.Count>0)
            {
                throw new BusinessException(
                    string.Format(C.R("序列号[{0}]重复"), duplicatedSn.Plain(null, ",")));
            }
        }

        public void Exceute()
        {
            process.Execute(dto);
        }
    }
}
