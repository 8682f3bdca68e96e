// Stand-in for the maker's Braroro.Mizar.TC.Libs.Abstractions.Config attribute.
using System;

namespace Braroro.Mizar.TC.Libs.Abstractions.Config
{
    /// <summary>
    /// Names the configuration section a config class is bound from.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ConfigSectionAttribute : Attribute
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigSectionAttribute"/> class.
        /// </summary>
        /// <param name="section">Configuration section.</param>
        public ConfigSectionAttribute(string section)
        {
            this.Section = section;
        }

        /// <summary>
        /// Gets the configuration section.
        /// </summary>
        public string Section { get; }
    }
}
