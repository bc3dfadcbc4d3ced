// Stand-in for the maker's framework (Quantum.Framework), which can't be had: ResolveForMQ<T>() gives a client of
// service contract T whose calls go out as messages on the message queue instead of running here. Each call is
// one message (contract.method, the work context's warehouse, the arguments), kept in order in
// SCM.StandIns.SuiteStore (System "MQ"); a call returning Task gives a cold task that sends the message when started.
using System;
using System.Threading.Tasks;
using Castle.DynamicProxy;
using SCM.StandIns;

namespace Quantum.Framework
{
    public static class MqWorkContextExtensions
    {
        private static readonly ProxyGenerator Generator = new ProxyGenerator();

        public static T ResolveForMQ<T>(this IWmsWorkContext unity) where T : class
        {
            return Generator.CreateInterfaceProxyWithoutTarget<T>(new MqSendInterceptor(typeof(T), unity?.WHID));
        }

        private sealed class MqSendInterceptor : IInterceptor
        {
            private readonly Type contract;
            private readonly string whId;

            public MqSendInterceptor(Type contract, string whId)
            {
                this.contract = contract;
                this.whId = whId;
            }

            public void Intercept(IInvocation invocation)
            {
                var arguments = invocation.Arguments;
                Action send = () => SuiteStore.Put(new SuiteSentData
                {
                    System = "MQ",
                    Action = contract.Name + "." + invocation.Method.Name,
                    Address = whId,
                    Data = arguments,
                    Time = DateTime.Now
                });
                var returnType = invocation.Method.ReturnType;
                if (returnType == typeof(Task))
                {
                    invocation.ReturnValue = new Task(send);
                    return;
                }
                send();
                invocation.ReturnValue = returnType.IsValueType && returnType != typeof(void) ? Activator.CreateInstance(returnType) : null;
            }
        }
    }
}
