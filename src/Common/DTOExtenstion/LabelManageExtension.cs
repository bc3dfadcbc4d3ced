/*
 * Resolves the comma-separated label GUIDs in each DTO's TASK_LABEL into label_manage rows and
 * sets them, as a List of DtoType, on the DTO property named after dtoType. DTOs with an empty
 * TASK_LABEL are left out, all GUIDs are queried at once, and each DTO receives the rows whose
 * GUID appears in its own list.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Attributes;
using SCM.WMS7.DTO.Entitys;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.DTOExtenstion
{
    public class LabelManageExtension : DTOExtensionAbstract<label_manage>
    {
        public LabelManageExtension(Type dtoType) : base(dtoType)
        {
        }

        public override void Extend<TDTO>(CrudRepositoryBase repo, List<TDTO> objs)
        {
            if (objs == null)
                return;
            // The target is matched by name against dtoType.Name, not by type as in the other
            // extensions.
            var prop = typeof(TDTO).GetProperties().FirstOrDefault(n => n.Name == dtoType.Name);
            if (prop == null)
                return;
            var taskField = Quantum.FrameWorkCore.Reflection.ReflectionTool.GetPropertyInfoFromCache(typeof(TDTO), "TASK_LABEL");
            if (taskField == null)
                return;
            var splitTask = new Dictionary<TDTO, List<string>>();
            foreach (var data in objs)
            {
                string tag = taskField.GetValue(data)?.ToString();
                if (!string.IsNullOrEmpty(tag))
                {
                    // For "a, b" the GUIDs are "a" and "b" after trimming.
                    splitTask.Add(data,tag.Split(',').Select(s=>s.Trim()).ToList());
                }
            }
            //获取所有label_manage数据
            var ids = splitTask.Values.SelectMany(s => s).ToList();
            var labels = repo.GetByQuery<label_manage>(n => ids.Contains(n.GUID), true, false);
            Type type = typeof(List<>).MakeGenericType(new Type[] { DtoType });
            foreach (var data in splitTask)
            {

                var label = labels.Where(n => data.Value.Contains(n.GUID)).ToList();
                // DTOs whose GUIDs match no row keep their current value.
                if (!StringHelper.IsEmpty(label))
                    prop.SetValue(data.Key, WmsAutoMapper.Mapper.Map<List<label_manage>, object>(label, Activator.CreateInstance(type)));
            }

        }
    }
}
