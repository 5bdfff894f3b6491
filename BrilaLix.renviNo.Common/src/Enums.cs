namespace BrilaLix.renviNo.Common
{
    /// <summary>
    /// How the guest's GL calls reach the host.
    /// </summary>
    public enum GlTransport
    {
        NAMED_PIPE = 3
    }

    /// <summary>
    /// The engine the VM runs on.
    /// </summary>
    public enum EngineState
    {
        LEGACY
    }

    public enum CpuHvmState
    {
        ENABLED
    }

    public enum BiosHvmState
    {
        DISABLED
    }

    /// <summary>
    /// Whether the bots-detection statistics are sent.
    /// </summary>
    public enum BotsDetectionStatus
    {
        BUNDLE_DISABLED = 0,
        BUNDLE_ENABLED = 1
    }
}
