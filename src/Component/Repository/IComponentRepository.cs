/*
 * Stores component content as strings. Create takes content and returns a string, while GetContent
 * and Delete take a component id. The factory chooses a repository by ComponentType.
 */
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.Enum;
using Quantum.Framework;
using SCM.WMS7.DTO.Api.Component;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Enum.Component;
using System;
using System.ComponentModel;

namespace SCM.WMS7.Service.Component.Repository
{
    /// <summary>
    /// 组件存储
    /// </summary>
    public interface IComponentRepository 
    {
        string Create(string componentContent);
        void Delete(string componentId);
        String GetContent(string componentId);
    }


    public interface IComponentRepositoryFactory
    {
        IComponentRepository Create(ComponentType type);
    }


}
