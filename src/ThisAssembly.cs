/*
 * Holds build metadata for this assembly as internal constants: configuration, name, title,
 * assembly, file and informational versions, source commit id, release flags and a commit
 * timestamp.
 */
using System.Diagnostics.CodeAnalysis;

#pragma warning disable CS1591

[global::System.CodeDom.Compiler.GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.6.146.9529")]
[ExcludeFromCodeCoverage]
internal static class ThisAssembly
{
    internal const string AssemblyConfiguration = "Debug";
    internal const string AssemblyFileVersion = "0.13.4.2";
    /// <summary>
    /// The informational version is the file version followed by '+' and the first ten characters
    /// of GitCommitId.
    /// </summary>
    internal const string AssemblyInformationalVersion = "0.13.4.2+db185bcccc";
    internal const string AssemblyName = "CynoDex.Configuration";
    internal const string AssemblyTitle = "CynoDex.Configuration";
    internal const string AssemblyVersion = "0.13.0.0";
    internal const string GitCommitId = "db185bccccd83c70ff14117a9e8f41f53d16c3ca";
    internal const bool IsPrerelease = false;
    internal const bool IsPublicRelease = true;
    internal const string RootNamespace = "CynoDex.Configuration";
    /// <summary>
    /// DateTime cannot be const, so this is static readonly, built from ticks (100-nanosecond
    /// units) and marked as UTC.
    /// </summary>
    internal static readonly global::System.DateTime GitCommitDate = new global::System.DateTime(638663107480000000L, global::System.DateTimeKind.Utc);
}
#pragma warning restore CS1591
