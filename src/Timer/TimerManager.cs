/*
 * Builds a scheduler trigger record from a trigger setting that is looked up by name in the
 * configuration service. Init stores the name and clears any cached setting. The TriggerSetting
 * property then fetches the setting on its first read and reuses it until the next Init.
 * GenerateJobTrigger first checks that the setting exists. It then copies the setting's fields
 * across, turning type TIMER into CRON and the start and end times into UTC ticks.
 */
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Api.TriggerSetting;
using SCM.WMS7.Proxy.ThirdParty;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WebWork.DTO.Edit;
using System;

namespace SCM.WMS7.Service.Timer
{
    public class TimerManager : ITimerManager
    {
        private string timerId;
        #region 定时器
        private TriggerSettingDTO triggerSetting;
        private TriggerSettingDTO TriggerSetting
        {
            get
            {
                if (triggerSetting == null)
                {
                    triggerSetting = GetTriggerSetting();
                }
                return triggerSetting;
            }
        }

        public void Init(string timerId)
        {
            this.timerId = timerId;
            // Clearing the cache makes the next read fetch the setting for the new name instead of
            // reusing the one loaded for the previous timer.
            this.triggerSetting = null;
        }

        public QrtzTriggersEditDTO GenerateJobTrigger()
        {
            CheckExist();
            return new QrtzTriggersEditDTO()
            {
                TRIGGER_TYPE = GetJobTrigerType(),
                START_TIME = GetUtcTicks(TriggerSetting.START_TIME),
                END_TIME = GetUtcTicks(TriggerSetting.END_TIME),
                REPEAT_COUNT = TriggerSetting.REPEAT_COUNT,
                REPEAT_INTERVAL = TriggerSetting.REPEAT_INTERVAL,
                CRON_EXPRESSION = TriggerSetting.CRON_EXPRESSION
            };
        }

        private string GetJobTrigerType()
        {
            // A TIMER setting is emitted as a CRON trigger. Any other type value passes through
            // unchanged.
            if (TriggerSetting.TRIGGER_TYPE == "TIMER")
            {
                return "CRON";
            }
            else
            {
                return TriggerSetting.TRIGGER_TYPE;
            }
        }

        private long GetUtcTicks(DateTime dateTime)
        {
            // The value goes through its default text form, which carries no offset.
            // DateTimeOffset.Parse therefore reads it in the local time zone whatever its Kind, so
            // a local 08:00 in a UTC+8 zone yields the ticks of 00:00 UTC.
            return DateTimeOffset.Parse(dateTime.ToString()).UtcTicks;
        }

        private TriggerSettingDTO GetTriggerSetting()
        {
            var para = new SearchParameters();
            para.QueryModel.Items.Add(new ConditionItem() { Field = nameof(TriggerSettingDTO.TRIGGER_NAME), Method = QueryMethod.EqualTo, Value = timerId });
            List<TriggerSettingDTO> model = SCMConfigrationClinet.GetInstance().GetTriggerSettings(para);
            // Yields null when the service returns null or an empty list. If several settings
            // share the name, only the first is used.
            return model?.FirstOrDefault();
        }

        private void CheckExist()
        {
            if (TriggerSetting == null)
            {
                throw new BusinessException("定时器" + timerId + "不存在或已删除");
            }
        }
        #endregion
    }
}
