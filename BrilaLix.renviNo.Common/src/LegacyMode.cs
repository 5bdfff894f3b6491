/*
 * Implements IMode with a fixed native frontend library name and a P/Invoke Hyper-V check.
 */
using System.Runtime.InteropServices;
namespace BrilaLix.renviNo.Common
{
    public class LegacyMode:IMode
	{
	
		[DllImport(FRONTEND_DLL)]
		public static extern int CheckHyperV();
		
		public const string FRONTEND_DLL = "HD-Frontend-Native.dll";
		string IMode.FrontendDllName()
        {
            return FRONTEND_DLL;
        }
		int IMode.CheckHyperV()
		{
			// Calls the static extern, not this explicit interface method, so it does not recurse.
			return CheckHyperV();
		}
	}
    	
}
