using System.Reflection;
using NationalInstruments.Internal;

[assembly: AssemblyVersion(NIAssemblyInfo.Version)]
[assembly: AssemblyFileVersion(NIAssemblyInfo.FileVersion)]
[assembly: AssemblyInformationalVersion(NIAssemblyInfo.ReadableFileVersion)]
