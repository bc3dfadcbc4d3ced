/*
 * Post-processes generated wave pick task rows: when the cached task-generation rule runs in the
 * 按照波次 mode, each row's AREA_ID is overwritten with its UDF1 value; in any other mode the rows are
 * left as they are.
 */
using System;
using System.Collections.Generic;
using SCM.WMS7.DTO.CustomsDeclaration.Solviria;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria
{
    public class WavePickTaskDetailDataSetProcess : IDataProcessor<WavePickTaskReturn>
    {
        CacheGenerateTaskRuleData cacheTaskRuleData;

        public WavePickTaskDetailDataSetProcess(CacheGenerateTaskRuleData cacheTaskRuleData)
        {
            this.cacheTaskRuleData = cacheTaskRuleData;
        }
        #region 属性
        private Model.Models.generate_task_rule Rule
        {
            get
            {
                return cacheTaskRuleData.GetTaskRule();
            }
        }
        #endregion

        #region IDataProcessor
        public void Exceute(List<WavePickTaskReturn> data)
        {
            if (Rule.EXCUTE_MODE == DTO.Enum.ExcuteMode.按照波次.Code())
            {
                foreach (var item in data)
                {
                    // The list is changed in place and nothing is returned.
                    item.AREA_ID = item.UDF1;
                }
            }
        }

        #endregion
    }
}
