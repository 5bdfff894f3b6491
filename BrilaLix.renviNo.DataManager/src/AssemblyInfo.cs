using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[assembly: AssemblyTitle("HD-DataManager")]
[assembly: AssemblyDescription("")]
[assembly: AssemblyConfiguration("")]
[assembly: AssemblyCompany("BrilaLix, LLC.")]
[assembly: AssemblyProduct("HD-DataManager")]
[assembly: AssemblyTrademark("")]
[assembly: AssemblyCulture("")]

[assembly: ComVisible(false)]

[assembly: Guid("2f3fa4a1-0ff3-4bad-8b40-74842c29b329")]

[assembly: AssemblyVersion("2.10.25.9104")]
[assembly: AssemblyFileVersion("2.10.25.9104")]
