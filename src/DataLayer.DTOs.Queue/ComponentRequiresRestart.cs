/*
 * Bit flags naming the components that need a restart; None is 0, and Queue | AlertManager is 3.
 */
using System;

namespace DataLayer.DTOs.Queue
{
    [Flags]
    public enum ComponentRequiresRestart
    {
        None = 0,
        Queue = 1,
        AlertManager = 2
    }
}
