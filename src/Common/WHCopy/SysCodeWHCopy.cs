/*
 * Copies the system code details of one code type from the source warehouse to the target, adding
 * only codes the target lacks for that type.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.WHCopy
{
    public class SysCodeWHCopy : WHCopy
    {
        /// <summary>
        /// Code type that limits both the source read and the target lookup.
        /// </summary>
        private string type;
        public SysCodeWHCopy(WHSetting.WHSetting setting, string type)
            : base(setting)
        {
            this.type = type;
        }

        public override void Copy()
        {
            var datas = this.GetFromWhData<sys_code_detail>(n => n.SYS_CODE_TYPE == type);
            if (datas.Count == 0)
            {
                return;
            }

            // All target rows of this type come back in one query; Filter then matches on
            // SYS_CODE, so a code already present under this type in the target is skipped.
            var toDatas = this.GetToWhData<sys_code_detail>(n => n.SYS_CODE_TYPE == type);//目标数据
            datas = Filter(datas, toDatas);

            this.UpdateToWhData<sys_code_detail>(datas);
        }

        private List<sys_code_detail> Filter(List<sys_code_detail> data, List<sys_code_detail> filter)
        {
            if (filter != null && filter.Count > 0)
            {
                data.RemoveAll(n => filter.Any(m => m.SYS_CODE == n.SYS_CODE));
            }
            return data;
        }
    }
}
