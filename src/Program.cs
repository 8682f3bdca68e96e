/*
 * Starts the service by passing the DependencyFactory singleton to ServiceProgram.Main and
 * awaiting it.
 */
using Braroro.Mizar.Libs.DependencyInjection;
using Braroro.Mizar.TC.Libs.MicroserviceChassis;
using System.Threading.Tasks;

namespace Braroro.Italia.TC.Omnia.GreenSplitManager
{
    public static class Program
    {
        /// <summary>
        /// Main entry point.
        /// </summary>
        public static async Task Main() => await ServiceProgram.Main(DependencyFactory.Instance);
    };
};
