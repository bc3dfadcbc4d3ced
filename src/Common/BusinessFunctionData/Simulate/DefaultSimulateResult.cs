/*
 * Reads back the stored outcome of a finished simulation run. Init binds an instance to a run id
 * and a function name: it asks the factory for the matching function result object, whose
 * repository then serves every read, and checks that the repository still holds that id.
 * GetResult, GetOutput and GetPartErrors each pass the bound id to that repository, so Init has to
 * come first. Subclasses choose the front-end subdomain by overriding SubDomain.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common.BusinessFunctionData.Simulate.DTO;
using SCM.WMS7.Service.Common.BusinessFunctionData.Simulate.Respository;

namespace SCM.WMS7.Service.Common.BusinessFunctionData.Simulate
{
    /// <summary>
    /// 模拟计算完成的结果
    /// </summary>
    public class DefaultSimulateResult : ISimulateResult
    {
        /// <summary>
        /// Run id bound by the last Init; subclasses also read it to query the repository.
        /// </summary>
        protected string id;
        private FunctionName functionName;
        private readonly ISimulateFunctionResultFactory functionResultFactory;
        protected ISimulateFunctionResult functionResult;
        public DefaultSimulateResult(ISimulateFunctionResultFactory functionResultFactory)
        {
            this.functionResultFactory = functionResultFactory;
        }
        /// <summary>
        /// Null until Init has obtained a function result, so any read made before Init fails.
        /// </summary>
        protected ISimulateFunctionResultRespository Respository => functionResult?.Respository;
        /// <summary>
        /// 展示在前端的SubDomain
        /// </summary>
        protected virtual string SubDomain => null;
        public void Init(string uniqueId, FunctionName functionName)
        {
            // Calling Init again with the same non-empty id keeps the current binding, even if a
            // different function name is passed; a null or empty id always rebinds.
            if (!string.IsNullOrEmpty(uniqueId) && uniqueId == id)
            {
                return;
            }
            id = uniqueId;
            this.functionName = functionName;
            functionResult = functionResultFactory.Create(functionName,SubDomain);
            CheckExist();
            CheckFunctionExist();
        }

        private void CheckExist()
        {
            if (!Respository.IsExist(id))
            {
                throw new BusinessException(string.Format(C.R("模拟数据[{0}]不存在或已过期"), id));
            }
        }
        private void CheckFunctionExist()
        {
            if (functionResult == null)
            {
                throw new BusinessException(string.Format(C.R("[{0}]操作不存在"),C.R(functionName.GetDescription())));
            }
        }

        public SimulateResultDTO GetResult()
        {
            return Respository.GetResult(id);
        }

        public object GetOutput(string stepName)
        {
            return Respository.GetStepOutput(id, stepName);
        }

        public object GetPartErrors(string stepName)
        {
            return Respository.GetStepPartErrors(id, stepName);
        }
    }
}
