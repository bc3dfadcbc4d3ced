/*
 * Builds one system message that lists the current module's fields for a language model, so that
 * it can map field names typed by a user onto them. Init must set the module name and DTO type
 * first.
 */
using Quantum.Applications.Process.GenerateData;
using SCM.WMS7.DTO.Api.LargeLanguageModel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.LargeLanguageModel.CopilotMessage
{
    public class TableFieldCopilotMessageProcessor : ICopilotMessageProcessor, IGenerateDataProcess<List<ScmCopilotMessageRequest>>
    {
        private Type dtoType;
        private string moduleName;

        public void Init(string moduleName, Type dtoType)
        {
            this.dtoType = dtoType;
            this.moduleName = moduleName;
        }

        public List<ScmCopilotMessageRequest> GetProcessData()
        {
            // Each public property becomes a pair of C.R applied to its name and the name itself.
            // The pairs are serialized to JSON inside the prompt.
            var dto = this.dtoType.GetProperties().Select(s => new aop<string, string>(Quantum.FrameWorkCore.WebUI.C.R(s.Name), s.Name)).ToList();

            var result = new List<ScmCopilotMessageRequest>();
            result.Add(new ScmCopilotMessageRequest()
            {
                content = "当前模块是" + this.moduleName + ",模块中的字段包含:" + Newtonsoft.Json.JsonConvert.SerializeObject(dto) + ",模块匹配优先级最高,列:输入订单号则等于当前模块加订单号 最匹配的结果不论结果是一个还是多个都按数组json对象返回（注意返回格式一定要是数组!!!）[{OrgField:用户输入的字段!!,ModuleField:模块的Field!!}]",
                role = "system"
            });
            return result;
        }
    }
}
