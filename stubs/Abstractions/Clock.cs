// Stand-in for the maker's Braroro.Mizar.TC.Libs.Abstractions clock.
using System;

namespace Braroro.Mizar.TC.Libs.Abstractions
{
    /// <summary>
    /// The time source of the services.
    /// </summary>
    public static class Clock
    {
        /// <summary>
        /// Gets the current UTC time.
        /// </summary>
        public static DateTime Now => DateTime.UtcNow;
    }
}
