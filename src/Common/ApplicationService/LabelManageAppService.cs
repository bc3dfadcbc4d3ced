/*
 * Resolves comma-separated label GUIDs against an in-memory label list and renders the matches as
 * display markup. GetLabelHtml and CheckLabel both go through GetLabels. GetLabelHtml concatenates
 * one styled fragment per match, and CheckLabel requires every requested id to match. The work
 * context and units of work given to the constructor are only stored and exposed.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.OperationStepTaskHandler;
using SCM.WMS7.Service.Common.OperationStepTaskLib;
using SCM.WMS7.Service.Common.Processor;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SCM.WMS7.DTO.Other;
using Quantum.FrameWorkCore.ExceptionEx;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public class LabelManageAppService : IAppService
    {
        private IWmsWorkContext unity;
        private UnitOfWork<scmwmsContext> unitOfWork;
        private UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;

        private List<label_manage> lableList;

        public LabelManageAppService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
        {
            this.unity = unity;
            this.unitOfWork = unitOfWork;
            this.unitOfWorkWrap = unitOfWorkWrap;
        }


        public UnitOfWork<scmwmsContext> UnitOfWork => unitOfWork;

        public UnitOfWorkWrap<scmwmsContext> UnitOfWorkWrap => unitOfWorkWrap;

        /// <summary>
        /// 获取标签
        /// </summary>
        /// <param name="labelId"></param>
        /// <returns></returns>
        public List<label_manage> GetLabels(string labelId)
        {
            // Ids are split only on commas and matched exactly against GUID, so "a, b" gives the
            // key " b" with a leading space, which matches no label.
            string[] listKey = labelId.Split(',');
            if (listKey.Length == 0)
            {
                return new List<label_manage>();
            }
            // Results follow the stored list's order, not the order of the requested ids, and
            // unknown ids are dropped without error.
            return lableList.Where(c => listKey.Contains(c.GUID)).ToList();
        }

        /// <summary>
        /// 获取html标签内容
        /// </summary>
        /// <param name="labelId"></param>
        /// <returns></returns>
        public string GetLabelHtml(string labelId)
        {
            if (string.IsNullOrEmpty(labelId))
            {
                return string.Empty;
            }
            var labels = GetLabels(labelId);
            if (labels.Count == 0)
            {
                return string.Empty;
            }
            StringBuilder builder = new StringBuilder();
            foreach (var label in labels)
            {
                // Each matched label adds one fragment built from its content and color, so the
                // output grows with the number of matches.
                builder.Append(Utility.GetDeviceLabelStyle(label.LABEL_CONTENT, label.LABEL_COLOR));
            }
            return builder.ToString();
        }

        /// <summary>
        /// 校验标签是否均为系统添加标签
        /// </summary>
        /// <param name="labelIds"></param>
        private void CheckLabel(string labelIds)
        {
            if(string.IsNullOrEmpty(labelIds))
            {
                return;
            }
            var labels = GetLabels(labelIds);
            // Compares the count of requested ids with the count of matched labels. For example,
            // "a,b,x" with only a and b stored gives 3 against 2 and throws. A repeated id such as
            // "a,a" also throws, because each stored label is returned at most once.
            if(labelIds.Split(',').Length!=labels.Count)
            {
                throw new BusinessException("存在非法标签");
            }
        }


    }
}
