using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

public static class Programs
{
    // tests/bin/<Configuration>/net10.0/ lies four folders below the project root.
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    /// <summary>
    /// The parent of net10.0 names the build configuration, so the programs under test come from
    /// the same Debug or Release build as the tests.
    /// </summary>
    public static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;

    public static int Run(string program, Dictionary<string, string> environment, params string[] args)
    {
        var start = new ProcessStartInfo(program) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string arg in args)
            start.ArgumentList.Add(arg);
        foreach (var pair in environment)
            start.Environment[pair.Key] = pair.Value;
        using Process process = Process.Start(start);
        // Both redirected streams are read to the end and discarded before waiting, so the child
        // is not left stalled writing to a full pipe.
        process.StandardOutput.ReadToEnd();
        process.StandardError.ReadToEnd();
        process.WaitForExit();
        return process.ExitCode;
    }

    public static string TempFolder()
    {
        // A random name gives every test instance its own folder, since xUnit builds a new
        // instance per test.
        string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(folder);
        return folder;
    }
}

public class ReadVSProjectTests : IDisposable
{
    static readonly string Program = Path.Combine(Programs.Root, "001_ReadVSProject/src/bin", Programs.Configuration, "net10.0/ReadVSProject.dll");
    readonly string folder = Programs.TempFolder();

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// VCTargetsPath points the $(VCTargetsPath) imports of a vcxproj at the stub folder, so they
    /// resolve without a Visual C++ installation.
    /// </summary>
    int Run(params string[] args) => Programs.Run("dotnet",
        new() { ["VCTargetsPath"] = Path.Combine(Programs.Root, "stubs/vctargets") }, new[] { Program }.Concat(args).ToArray());

    XElement ReadVSProject(string projectFile, string text)
    {
        string project = Path.Combine(folder, projectFile), xml = Path.Combine(folder, "out.xml");
        File.WriteAllText(project, text);
        // ReadVSProject reports a written file with exit code 1, not 0.
        Assert.Equal(1, Run("-project", project, "-xmlfile", xml));
        return XDocument.Load(xml).Root;
    }

    /// <summary>
    /// Gives "Name=Path" per Config in document order, e.g. "Debug=a;Release=b".
    /// </summary>
    static string Outputs(XElement root) =>
        string.Join(";", root.Elements("Config").Select(c => c.Attribute("Name").Value + "=" + c.Element("Output").Attribute("Path").Value));

    [Fact]
    public void VcxprojGivesLinkOutputFileOrFallbackPerConfiguration()
    {
        XElement root = ReadVSProject("app.vcxproj", """
            <Project DefaultTargets="Build" xmlns="http://schemas.microsoft.com/developer/msbuild/2003">
              <ItemGroup Label="ProjectConfigurations">
                <ProjectConfiguration Include="Debug|Win32"><Configuration>Debug</Configuration><Platform>Win32</Platform></ProjectConfiguration>
                <ProjectConfiguration Include="Release|Win32"><Configuration>Release</Configuration><Platform>Win32</Platform></ProjectConfiguration>
              </ItemGroup>
              <PropertyGroup Label="Globals"><RootNamespace>app</RootNamespace></PropertyGroup>
              <Import Project="$(VCTargetsPath)\Microsoft.Cpp.Default.props" />
              <PropertyGroup Condition="'$(Configuration)|$(Platform)'=='Debug|Win32'" Label="Configuration"><ConfigurationType>Application</ConfigurationType></PropertyGroup>
              <PropertyGroup Condition="'$(Configuration)|$(Platform)'=='Release|Win32'" Label="Configuration"><ConfigurationType>DynamicLibrary</ConfigurationType></PropertyGroup>
              <Import Project="$(VCTargetsPath)\Microsoft.Cpp.props" />
              <ItemDefinitionGroup Condition="'$(Configuration)|$(Platform)'=='Debug|Win32'">
                <ClCompile><Optimization>Disabled</Optimization></ClCompile>
                <Link><OutputFile>./bin/app_d.exe</OutputFile></Link>
              </ItemDefinitionGroup>
              <ItemDefinitionGroup Condition="'$(Configuration)|$(Platform)'=='Release|Win32'">
                <ClCompile><Optimization>MaxSpeed</Optimization></ClCompile>
              </ItemDefinitionGroup>
              <Import Project="$(VCTargetsPath)\Microsoft.Cpp.targets" />
            </Project>
            """);

        Assert.Equal("app", root.Attribute("Name").Value);
        Assert.Equal("app.exe", root.Attribute("Exe").Value);
        // Debug joins its Link OutputFile to the project folder with backslashes and keeps the
        // ".". Release has no OutputFile, so it falls back to <folder>/Release/app.dll for a
        // DynamicLibrary.
        Assert.Equal("Debug=" + folder.Replace("/", "\\") + "\\.\\bin\\app_d.exe;Release=" + folder + "/Release/app.dll", Outputs(root));
    }

    [Fact]
    public void SdkProjectGivesOutDirPathPerConfiguration()
    {
        XElement root = ReadVSProject("lib.csproj",
            "<Project Sdk=\"Microsoft.NET.Sdk\"><PropertyGroup><TargetFramework>net10.0</TargetFramework></PropertyGroup></Project>");

        Assert.Equal("lib", root.Attribute("Name").Value);
        Assert.Equal("lib.dll", root.Attribute("Exe").Value);
        // MSBuild turns the SDK's "bin\" into "bin/" only where a folder bin is beside the working directory.
        Assert.Equal($"Debug={folder}/bin/Debug/net10.0/lib.dll;Release={folder}/bin/Release/net10.0/lib.dll", Outputs(root).Replace('\\', '/'));
    }

    [Fact]
    public void ErrorPathsGiveTheirExitCodes()
    {
        string xml = Path.Combine(folder, "out.xml"), bad = Path.Combine(folder, "bad.proj");
        // -xmlfile without a value gives 9, a missing project file 10 and unparsable XML 11.
        Assert.Equal(9, Run("-project", "x.proj", "-xmlfile"));
        Assert.Equal(10, Run("-project", Path.Combine(folder, "missing.proj"), "-xmlfile", xml));
        File.WriteAllText(bad, "<Project");
        Assert.Equal(11, Run("-project", bad, "-xmlfile", xml));
        // None of the failures leaves an output file behind.
        Assert.False(File.Exists(xml));

        // A project that is neither a vcxproj nor an SDK project still succeeds, but lists no
        // configurations.
        XElement root = ReadVSProject("plain.proj", "<Project><PropertyGroup><OutDir>out/</OutDir></PropertyGroup></Project>");
        Assert.Equal("ImportFile", root.Name);
        Assert.Empty(root.Elements());
    }
}
