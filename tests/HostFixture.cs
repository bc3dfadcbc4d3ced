using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using SCM.WMS7.Host;
using Xunit;

namespace SCM.WMS7.Tests
{
    /// <summary>Starts the host once, on 127.0.0.1 and a free port, for the tests that call it over HTTP.</summary>
    public class HostFixture : IAsyncLifetime
    {
        public WebApplication App { get; private set; }

        public HttpClient Client { get; private set; }

        public async Task InitializeAsync()
        {
            App = WmsHost.CreateApp(new[] { "--Host:Port=0" });
            await App.StartAsync();
            var address = App.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
            Client = new HttpClient { BaseAddress = new Uri(address) };
        }

        public async Task DisposeAsync()
        {
            Client?.Dispose();
            await App.StopAsync();
            await App.DisposeAsync();
        }
    }

    [CollectionDefinition("host")]
    public class HostCollection : ICollectionFixture<HostFixture>
    {
    }
}
