/*
 * The assembly attribute needs a type with exactly this name and namespace, so
 * IgnoresAccessChecksToAttribute is declared here. KeyModifier lists the modifier keys.
 */
using System;
using System.Runtime.CompilerServices;

// Lets this assembly use the game's non-public members.
[assembly: IgnoresAccessChecksTo("assembly_valheim")]

namespace PortalNetwork.Core
{
    internal enum KeyModifier { None, Shift, Ctrl, Alt }
}

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    internal sealed class IgnoresAccessChecksToAttribute : Attribute
    {
        /// <summary>
        /// The name is only read from metadata; nothing is stored.
        /// </summary>
        internal IgnoresAccessChecksToAttribute(string assemblyName) { }
    }
}
