using System;

namespace RalveTor.Licensing.Core
{
    /// <summary>
    /// The current time in UTC. A seam so the lease time checks can run on a fixed clock.
    /// </summary>
    internal interface IClock
    {
        DateTime UtcNow { get; }
    }

    /// <summary>
    /// Reads the raw machine id components. Any component that cannot be read is left null and
    /// hadError is set; it never throws.
    /// </summary>
    internal interface IMachineIdSource
    {
        string MachineName { get; }

        void Read(out string machineGuid, out string baseBoardSerial, out string systemDiskSerial, out bool hadError);
    }
}
