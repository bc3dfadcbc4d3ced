namespace SCM.WMS7.DTO.Common.DBCondition
{
    /// <summary>A channel to a remote service: <see cref="t"/> is the contract to call.</summary>
    public class ServiceChannel<T> where T : class
    {
        public ServiceChannel(T service)
        {
            t = service;
        }

        public T t { get; }
    }
}
