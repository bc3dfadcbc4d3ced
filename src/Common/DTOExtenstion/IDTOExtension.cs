/*
 * Extend takes a CrudRepositoryBase and a DTO list. DtoType and Prefix can be set, and SetParam
 * accepts any number of strings.
 */
using Quantum.FrameWorkCore.EFEx;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.DTOExtenstion
{
    public interface IDTOExtension
    {
        void Extend<TDTO>(CrudRepositoryBase repo, List<TDTO> objs);
        Type DtoType { get; set; }
        void SetParam(params string[] param);
        string Prefix { get; set; }
    }
}
