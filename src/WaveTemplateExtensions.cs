/*
 * Reads replenishment and wave-type settings from a wave_template and reduces them to boolean
 * checks.
 */
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// wave_template扩展类
    /// </summary>
    public static class WaveTemplateExtensions
    {
        /// <summary>
        /// 是否含有波次超量分配
        /// </summary>
        /// <param name="template">波次模板</param>
        public static bool IsExceedAllocate(this wave_template template)
        {
            // All three conditions must hold: the mode is CommonAllocateMode or AllocateForeRep,
            // IS_REPLENISHMENT is "Y", and a template id is set. A null mode makes IsIn return
            // false.
            return (template.REPLENISHMENT_ALLOCATE_MODE.IsIn(ReplenishmentAllocateMode.CommonAllocateMode.ToString(),
                       ReplenishmentAllocateMode.AllocateForeRep.ToString()) && template.IS_REPLENISHMENT == "Y"
                    && !string.IsNullOrEmpty(template.REPLENISHMENT_TEMPLATE_ID));
        }

        /// <summary>
        /// 是否含有波次超量分配补货优先
        /// </summary>
        /// <param name="template">波次模板</param>
        public static bool IsExceedAllocateRepPriority(this wave_template template)
        {
            // Only the mode is compared, so this can be true even when IS_REPLENISHMENT is not
            // "Y".
            return template.REPLENISHMENT_ALLOCATE_MODE == (ReplenishmentAllocateMode.AllocateForeRep).ToString();
        }

        /// <summary>
        /// 是否为单品
        /// </summary>
        /// <param name="template">波次模板</param>
        public static bool IsSignleSku(this wave_template template)
        {
            if (template == null)
            {
                return false;
            }

            if (string.IsNullOrEmpty(template.WAVE_TYPE))
            {
                return false;
            }

            // This is a case-sensitive substring test, so any WAVE_TYPE that contains "Single"
            // counts as single-SKU.
            return template.WAVE_TYPE.Contains(nameof(WaveType.Single));
        }
    }
}
