/*
 * Builds the rows of a status bar from status templates, in display order. A derived class
 * supplies its templates through GetOwnerBarTemplates, and GetBarTemplates returns those unless it
 * is overridden. GenreateStatusBar turns each template into one StatusBar and appends it to an
 * existing or a new list. The display name of each row comes from a lookup table keyed by the
 * template's status name. ProcessStatusList is a plain data holder for a status, its description
 * and a sequence number.
 */
using Quantum.Framework;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Enum;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor
{
    /// <summary>
    /// 订单流程管理器
    /// </summary>
    public abstract class ProcessStatusBarManager
    {

        private IWmsWorkContext unity;

        public ProcessStatusBarManager(IWmsWorkContext unity)
        {
            this.unity = unity;
        }

        public abstract List<StatusBarTemplate> GetOwnerBarTemplates();

        /// <summary>
        /// 获取状态栏初始化模板 首先获取基类的模板再加派生类的覆盖(通过状态判断覆盖)
        /// </summary>
        /// <returns></returns>
        public virtual List<StatusBarTemplate> GetBarTemplates()
        {
            return GetOwnerBarTemplates();
        }

        /// <summary>
        /// 获取条状态栏数据
        /// </summary>
        /// <returns></returns>
        public List<StatusBar> GenreateStatusBar(Dictionary<string, string> statusSysCodeDir, List<StatusBarTemplate> templateBars)
        {
            // Starts from an empty list, so the first generated row gets idxInt 1.
            return GenreateStatusBar(statusSysCodeDir, new List<StatusBar>(), templateBars); 
        }

        /// <summary>
        /// 获取条状态栏数据
        /// </summary>
        /// <returns></returns>
        public List<StatusBar> GenreateStatusBar(Dictionary<string, string> statusSysCodeDir, List<StatusBar> statusBars, List<StatusBarTemplate> templateBars)
        {
            // Numbering continues from the last row's idxInt, not from Count. For example, if the
            // last existing row has idxInt 4, the new rows are numbered 5, 6 and so on.
            var idxInit = statusBars.Count == 0 ? 1 : statusBars.Last().idxInt + 1;
            foreach (var templ in templateBars)
            {
                // StatusField falls back to IS_ plus the upper-cased name, so "Pick" becomes
                // "IS_PICK". The dictionary lookup throws KeyNotFoundException when a template's
                // name has no entry. Both html fields stay null when StatusHtml is null.
                statusBars.Add(new StatusBar()
                {
                    idxInt = idxInit++,
                    idxName = templ.StatusName,
                    StatusField = templ.StatusField ?? $"IS_{templ.StatusName.ToUpper()}",
                    StatusName = statusSysCodeDir[templ.StatusName],
                    StatusValue = templ.IsDefault ? "Y" : "N",
                    StatusSelHtml = templ.StatusHtml?.SelHtml,
                    StatusNotSelHtml = templ.StatusHtml?.NotSelHtml
                });
            }
            // Returns the same list that was passed in, now with the new rows appended.
            return statusBars;
        }
    }

    /// <summary>
    /// 订单流程列表
    /// </summary>
    public class ProcessStatusList
    {
        /// <summary>
        /// 状态描述
        /// </summary>
        public string Descr { get; set; }
        /// <summary>
        /// 序号
        /// </summary>
        public decimal SeqNo { get; set; }
        /// <summary>
        /// 状态
        /// </summary>
        public int Status { get; set; }
    }
}
