// Stand-in for the maker's Braroro.Mizar.TC.Libs.MicroserviceChassis, handing on to
// Microsoft.Extensions.Hosting.
using Braroro.Mizar.Libs.DependencyInjection;
using Braroro.Mizar.TC.Libs.Messaging;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System;
using System.Threading.Tasks;

namespace Braroro.Mizar.TC.Libs.MicroserviceChassis
{
    /// <summary>
    /// Hosts the services of a dependency factory.
    /// </summary>
    public static class ServiceProgram
    {
        /// <summary>
        /// Builds the host from appsettings.json beside the program and environment variables,
        /// with the folder broker as <see cref="IMessageBroker"/>, and runs it until stopped.
        /// </summary>
        public static async Task Main<T>(DependencyFactoryBase<T> factory)
            where T : DependencyFactoryBase<T>, new()
        {
            HostApplicationBuilder builder = Host.CreateEmptyApplicationBuilder(new HostApplicationBuilderSettings { ContentRootPath = AppContext.BaseDirectory });
            builder.Configuration.AddJsonFile("appsettings.json").AddEnvironmentVariables();
            builder.Services.AddSingleton<IMessageBroker>(new FolderMessageBroker(builder.Configuration["MessageBroker:Folder"]));
            factory.Initialize(builder.Services);

            using IHost host = builder.Build();
            await host.RunAsync();
        }
    }
}
