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
    /// <summary>
    /// Starts the host once, on 127.0.0.1 and a free port, for the tests that call it over HTTP. Client is
    /// signed in (as the settings' user admin, in warehouse T1.W1) through the host's sign-in stand-in.
    /// </summary>
    public class HostFixture : IAsyncLifetime
    {
        public WebApplication App { get; private set; }

        public HttpClient Client { get; private set; }

        public async Task InitializeAsync()
        {
            // The configuration centre's field settings as a user sets them: a sync may not cover OWNER_UDF1 and BOM_UDF1.
            App = WmsHost.CreateApp(new[] { "--Host:Port=0", "--Suite:FieldSettings:T1:OWNER:OWNER_UDF1=Y", "--Suite:FieldSettings:T1:BOM:BOM_UDF1=Y" });
            await App.StartAsync();
            var address = App.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
            Client = new HttpClient { BaseAddress = new Uri(address) };
            var signIn = await Client.PostAsync("/signin?loginName=admin&warehouse=T1.W1", null);
            var ssid = (string)Newtonsoft.Json.Linq.JObject.Parse(await signIn.Content.ReadAsStringAsync())["ssid"];
            Client.DefaultRequestHeaders.Add("ssid", ssid);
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
