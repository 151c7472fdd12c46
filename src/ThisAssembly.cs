#pragma warning disable 1591, SA1401, SA1300

using System;
using System.Diagnostics.CodeAnalysis;


/// <summary>
/// The version identity of this assembly.
/// </summary>
[System.CodeDom.Compiler.GeneratedCodeAttribute("Nerdbank.GitVersioning.Tasks", "3.4.231.31994")]
[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute()]
internal static partial class ThisAssembly {
    /// <summary>
    /// The commit ID for the most recent commit to the repo.
    /// </summary>
    internal const string GitCommitId = "6fd3a3f3f87c048368145d4b58b4f085ee00883c";
    
    /// <summary>
    /// The commit date for the most recent commit to the repo.
    /// </summary>
    internal static readonly System.DateTime GitCommitDate = new System.DateTime(637693184050000000L, System.DateTimeKind.Utc);
    
    /// <summary>
    /// A friendly build identifier.
    /// </summary>
    internal const string AssemblyInformationalVersion = "2.0.37+6fd3a3f3f8";
    
    /// <summary>
    /// The full version string for the assembly.
    /// </summary>
    internal const string AssemblyFileVersion = "2.0.37.54127";

    /// <summary>
    /// The version of the assembly being compiled.
    /// </summary>
    internal const string AssemblyVersion = "2.0.0.0";
    
    /// <summary>
    /// The configuration used in this build.
    /// </summary>
    internal const string AssemblyConfiguration = "Release";

    /// <summary>
    /// The root namespace for this project.
    /// </summary>
    internal const string RootNamespace = "xcuitrunner";

    /// <summary>
    /// The name of this assembly.
    /// </summary>
    internal const string AssemblyName = "xcuitrunner";

    /// <summary>
    /// The title of this assembly.
    /// </summary>
    internal const string AssemblyTitle = "xcuitrunner";

    /// <summary>
    /// A value indicating whether the current build is marked as prerelease.
    /// </summary>
    internal const bool IsPrerelease = false;

    /// <summary>
    /// A value indicating whether the current build is marked as a public release. This value is true in the "release" and "release-stabilization" branches.
    /// </summary>
    internal const bool IsPublicRelease = true;
}
