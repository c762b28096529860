/*
 * Exposes a read-only version string through a single property.
 */
using System;

namespace Nautilus
{
    public interface IVersion
    {
        string Version { get; }
    }

}
