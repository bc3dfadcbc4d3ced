using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 功能状态实体
    /// </summary>
    public class FunctionStatus
    {
        /// <summary>
        /// 功能名称
        /// </summary>
        public string FunctionName { get; set; }



        /// <summary>
        /// 功能Id
        /// </summary>
        public string FunctionID { get; set; }

        /// <summary>
        /// 是否加锁
        /// </summary>
        public bool IsLocked { get; set; }

        /// <summary>
        /// 加锁时间
        /// </summary>
        public DateTime? LockedDateTime { get; set; }

        /// <summary>
        /// 加锁人
        /// </summary>
        public string LockedBy { get; set; }

        /// <summary>
        /// 过期时间，单位为：秒
        /// </summary>
        public int? ExpireSecond { get; set; }
        
        /// <summary>
        /// 锁定的数据ID
        /// </summary>
        public List<string> DataIDList { get; set; }

        /// <summary>
        /// 锁定的数据ID
        /// </summary>
        public string DataIDContent { get; set; }
    }
}
