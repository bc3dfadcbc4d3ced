// Stand-in for the maker's framework (Quantum.Framework): a module's registration of its components
// in the Autofac container, called once while the host is built.
using Autofac;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

namespace Quantum.Framework
{
    public interface IQuantumAdvancedServcieRegister
    {
        void ConfigureContainer(ContainerBuilder services, IConfiguration configuration, IHostEnvironment hostEnvironment);
    }
}
