using Braroro.Italia.TC.Omnia.GreenSplitManager.Config;
using Braroro.Italia.TC.Omnia.GreenSplitManager.DataModel;
using Braroro.Italia.TC.Omnia.GreenSplitManager.Tasks;
using Braroro.Mizar.Libs.DataPersistence.SQLite;
using Braroro.Mizar.Libs.DependencyInjection;
using Braroro.Mizar.TC.Libs.Abstractions.Config;
using Braroro.Mizar.TC.Libs.Abstractions.ServiceHosting;

namespace Braroro.Italia.TC.Omnia.GreenSplitManager
{
    /// <summary>
    /// Provide base functionality of dependency factory.
    /// </summary>
    /// <remarks>
    /// To be cross platform, keep in mind to avoid use of Syste32.dll, User32.dll etc. referencing.
    /// <example><see href="https://www.mono-project.com/docs/faq/technical/#pinvoke"/></example>
    /// </remarks>
    public sealed class DependencyFactory : DependencyFactoryBase<DependencyFactory>
    {
        /// <inheritdoc/>
        protected override void OnInitialize()
        {
            // Register Data Persistence (SQLite).
            this.UseDataPersistenceSQLite(context => 
            {
                // Feedback rows are keyed by Id alone, so several change records for the same
                // asset and sample time can coexist.
                context.RegisterRepository<Feedback>()
                    .AddKeys(e => e.Id)
                    .AddProperties(e => e.Asset, e => e.SampleTime, e => e.Period, e => e.StartGreen);

                // Timing rows are keyed by asset plus sample time, so one asset holds at most one
                // timing per sample time.
                context.RegisterRepository<Timing>()
                    .AddKeys(e => new { e.Asset, e.SampleTime })
                    .AddProperties(e => e.Period, e => e.GreenDuration, e => e.NoGreenDuration, e => e.GreenPercentage, e => e.Accuracy);

                // One current-color row per signal group Uid; ChangeColorTask updates it in place
                // on every recorded change.
                context.RegisterRepository<CurrentColor>()
                    .AddKeys(e => e.Uid)
                    .AddProperties(e => e.SampleTime, e => e.Color);
            });

            // Register Config.
            this.RegisterConfig<ITimingComputeConfig, TimingComputeConfig>();
            // Both tasks are registered as services; TimingComputeTask reads the Timing and
            // Feedback repositories registered above.
            this.RegisterConfig<IChangeColorConfig, ChangeColorConfig>();

            // Register Service
            this.RegisterService<ChangeColorTask>();
            this.RegisterService<TimingComputeTask>();
        }
    };
};
