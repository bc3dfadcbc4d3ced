using System;
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx;

namespace SCM.WMS7.Service.Common.DTOExtenstion
{
    public interface IDTOExtension
    {
        /// <summary>
        /// dto类型
        /// </summary>
        Type DtoType { get; set; }

        /// <summary>
        /// 设置参数
        /// </summary>
        /// <param name="param"></param>
        void SetParam(params string[] param);

        /// <summary>
        /// 字段前缀
        /// </summary>
        string Prefix { get; set; }

        /// <summary>
        /// Returns nothing; the DTO list passed in is the only output channel in this signature.
        /// </summary>
        void Extend<TDTO>(CrudRepositoryBase repo, List<TDTO> objs);
    }
}
