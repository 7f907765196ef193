using System;

#nullable disable
namespace MeldeTec;

/// <summary>
/// Each nonzero member is a separate bit, so modes combine with bitwise OR.
/// </summary>
[Flags]
public enum DataProcessMode
{
    /// <summary>
    /// Zero means no mode; HasFlag(None) returns true for any value.
    /// </summary>
    None = 0,
    Create = 2,
    Update = 4,
    Delete = 8,
    Cancel = 16,
    Calculate = 32
}
