namespace BrilaLix.renviNo.Common
{
    /// <summary>
    /// The engine mode the programs run in: which native frontend library it uses and whether a
    /// hypervisor (Hyper-V) is present beneath it, as that library reports.
    /// </summary>
    public interface IMode
    {
        string FrontendDllName();

        int CheckHyperV();
    }
}
