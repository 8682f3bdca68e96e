// Stand-in for the maker's Braroro.Mizar.Libs.DependencyInjection, handing on to
// Microsoft.Extensions.DependencyInjection.
using Braroro.Mizar.TC.Libs.Abstractions.Config;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System.Reflection;

namespace Braroro.Mizar.Libs.DependencyInjection
{
    /// <summary>
    /// Registers a program's configs, services and repositories in <see cref="OnInitialize"/>.
    /// </summary>
    public abstract class DependencyFactoryBase<T>
        where T : DependencyFactoryBase<T>, new()
    {
        public static T Instance { get; } = new T();

        internal IServiceCollection Services { get; private set; }

        /// <summary>
        /// Runs <see cref="OnInitialize"/> against the given services.
        /// </summary>
        internal void Initialize(IServiceCollection services)
        {
            this.Services = services;
            this.OnInitialize();
        }

        protected abstract void OnInitialize();

        /// <summary>
        /// Registers a singleton config bound from the section its <see cref="ConfigSectionAttribute"/> names.
        /// </summary>
        protected void RegisterConfig<TInterface, TConfig>()
            where TInterface : class
            where TConfig : class, TInterface, new()
        {
            string section = typeof(TConfig).GetCustomAttribute<ConfigSectionAttribute>().Section;
            this.Services.AddSingleton<TInterface>(provider =>
            {
                TConfig config = new TConfig();
                provider.GetRequiredService<IConfiguration>().GetSection(section).Bind(config);
                return config;
            });
        }

        /// <summary>
        /// Registers a hosted service.
        /// </summary>
        protected void RegisterService<TService>()
            where TService : class, IHostedService
        {
            this.Services.AddHostedService<TService>();
        }
    }
}
