using System;
using System.IO;
using System.Linq;
using Xunit;

public class RegHelpAsmTests : IDisposable
{
    static readonly string Output = Path.Combine(Programs.Root, "002_RegHelpAssembly/src/RegHelpAsm/bin", Programs.Configuration, "net48");
    readonly string home = Programs.TempFolder();

    public void Dispose() => Directory.Delete(home, true);

    int Run(params string[] args) =>
        (sbyte)Programs.Run("mono", new() { ["HOME"] = home }, new[] { Path.Combine(Output, "RegHelpAsm.exe") }.Concat(args).ToArray());

    [Fact]
    public void RegistersComClassesUnderTheRedirectedClassesRoot()
    {
        // With HOME redirected, mono keeps the user registry under the temp home, in lower-case
        // key names.
        string temp = Path.Combine(home, ".mono/registry/CurrentUser/software/vendor/product/temp/42");
        Directory.CreateDirectory(Path.Combine(temp, "leftover"));

        Assert.Equal(10, Run("-com", Path.Combine(Output, "RegHelpAssembly.dll"), "-man", "Vendor", "-prg", "Product", "-pid", "42"));

        // The stale subkey shows the temp key is cleared before registering.
        Assert.False(Directory.Exists(Path.Combine(temp, "leftover")));
        string clsid = Directory.GetDirectories(Path.Combine(temp, "hkey_classes_root/clsid"))
            .Single(key => File.ReadAllText(Path.Combine(key, "values.xml")).Contains(">RegHelpAssembly.HelperClass<"));
        string server = File.ReadAllText(Path.Combine(clsid, "inprocserver32/values.xml"));
        Assert.Contains(">mscoree.dll<", server);
        Assert.Contains("name=\"CodeBase\"", server);
        Assert.Contains(">RegHelpAssembly.HelperClass<", File.ReadAllText(Path.Combine(clsid, "progid/values.xml")));
        // Nothing may reach the machine-wide registry.
        Assert.False(Directory.Exists(Path.Combine("/etc/mono/registry/ClassesRoot/clsid", Path.GetFileName(clsid))));

        Assert.Equal(0, Run("-com", Path.Combine(Output, "RegHelpAsm.exe"), "-man", "Vendor", "-prg", "Product", "-pid", "42"));
    }

    [Fact]
    public void ErrorPathsGiveTheirExitCodes()
    {
        // Leaving out -prg, or writing -id for -pid, both give 1.
        Assert.Equal(1, Run("-com", "a.dll", "-man", "Vendor"));
        Assert.Equal(1, Run("-com", "a.dll", "-man", "Vendor", "-prg", "Product", "-id", "42"));
        Assert.Equal(-5, Run("-com", Path.Combine(home, "missing.dll"), "-man", "Vendor", "-prg", "Product", "-pid", "42"));
    }
}
