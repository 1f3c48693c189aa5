/*
 * Runs the built CashPosCrystalUpdater.exe end to end under mono and checks what it prints, what
 * it writes to app/log.txt and what it does to the CashPos config. Run builds a fresh folder tree
 * for each call: an app folder with the exe and its installer files, a CashPos folder with an
 * optional config and a shell-script CashPos.exe, and a file-based registry that mono reads
 * through an environment variable. Each test varies one part of that setup and then asserts on the
 * output, on the log read by Log, or on the rewritten XML. The registry values decide which
 * installed runtime version the updater sees, so they choose the branch it takes.
 */
using System.Diagnostics;
using System.Xml;
using Xunit;

namespace CashPosCrystalUpdater.Tests;

// Each test runs the built updater under mono as a user does, in a temporary folder of its own.
[System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
public class UpdaterTests
{
    /// <summary>
    /// A config with no runtime section, so the updater has to add the whole assemblyBinding block
    /// itself.
    /// </summary>
    const string Plain = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<configuration>\n  <startup />\n</configuration>\n";
    /// <summary>
    /// Keys are relative paths under registry/LocalMachine, and Run makes one directory per key.
    /// KeyUninstall64 holds DisplayVersion and is only written when display64 is given.
    /// </summary>
    const string Key32 = "software/wow6432node/sap businessobjects/crystal reports for .net framework 4.0/crystal reports";
    const string Key64 = "software/sap businessobjects/crystal reports for .net framework 4.0/crystal reports";
    const string KeyUninstall64 = "software/microsoft/windows/currentversion/uninstall/{0441d301-5c34-4dc6-b7c8-0727344aa220}";

    // Lays out the exe with its Installers, a CashPos folder and a registry, runs it and returns
    // the folder and everything it printed. A null config, version or file is left out.
    static (string Dir, string Output) Run(string? config, string? v32 = "13.0.26", string? v64 = "13.0.26",
        string? display64 = null, bool msi64 = true, bool cashPosExe = true, bool withArg = true)
    {
        // Each call gets its own unique temporary folder, so repeated Runs within one test never
        // see each other's files.
        var dir = Directory.CreateTempSubdirectory("crystal").FullName;
        // The parent of Installers is the app folder, so the installers end up beside the copied
        // exe.
        var app = Directory.CreateDirectory(Path.Combine(dir, "app", "Installers")).Parent!.FullName;
        var cashPos = Directory.CreateDirectory(Path.Combine(dir, "CashPos")).FullName;
        File.Copy(Path.Combine(AppContext.BaseDirectory, "CashPosCrystalUpdater.exe"), Path.Combine(app, "CashPosCrystalUpdater.exe"));
        // The 32-bit installer is always present; only the 64-bit one can be left out, which
        // RefusesMissingInstaller relies on.
        File.WriteAllText(Path.Combine(app, "Installers", "CR13SP26MSI32_0-10010309.MSI"), "msi");
        if (msi64) File.WriteAllText(Path.Combine(app, "Installers", "CR13SP26MSI64_0-10010309.MSI"), "msi");
        if (config != null) File.WriteAllText(Path.Combine(cashPos, "CashPos.exe.config"), config);
        if (cashPosExe)
        {
            // CashPos.exe is a shell script, so a successful launch shows up as its echo in the
            // captured output. That only works with the execute bit set below.
            File.WriteAllText(Path.Combine(cashPos, "CashPos.exe"), "#!/bin/sh\necho CashPos started\n");
            File.SetUnixFileMode(Path.Combine(cashPos, "CashPos.exe"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        // Each tuple is key, value name and value. A null value skips the key entirely, so v32:
        // null leaves no 32-bit key at all.
        foreach (var (key, name, value) in new[] { (Key32, "CRRuntime32Version", v32), (Key64, "CRRuntime64Version", v64), (KeyUninstall64, "DisplayVersion", display64) })
        {
            if (value == null) continue;
            var keyDir = Directory.CreateDirectory(Path.Combine(dir, "registry", "LocalMachine", key)).FullName;
            File.WriteAllText(Path.Combine(keyDir, "values.xml"), $"<values><value name=\"{name}\" type=\"string\">{value}</value></values>");
        }

        // Standard input is redirected and closed straight away, so any wait for a key press
        // returns at once instead of hanging.
        var start = new ProcessStartInfo("mono") { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(app, "CashPosCrystalUpdater.exe"));
        // Without the argument the updater falls back to its built-in default CashPos path.
        if (withArg) start.ArgumentList.Add(cashPos);
        // Lets the Windows-style paths the exe builds resolve on a case-sensitive Unix file
        // system.
        start.Environment["MONO_IOMAP"] = "all";
        start.Environment["MONO_REGISTRY_PATH"] = Path.Combine(dir, "registry");
        using var process = Process.Start(start)!;
        process.StandardInput.Close();
        // Output is read asynchronously before waiting, so the child cannot block forever on a
        // full output pipe.
        var output = process.StandardOutput.ReadToEndAsync();
        var exited = process.WaitForExit(60000);
        // After 60 seconds the whole process tree is killed, and the assert then fails with
        // everything printed so far as its message.
        if (!exited) process.Kill(true);
        Assert.True(exited, output.Result);
        return (dir, output.Result);
    }

    static string Log(string dir) => File.ReadAllText(Path.Combine(dir, "app", "log.txt"));

    [Fact]
    public void UpdatesConfigAndStartsCashPosOnLatestRuntime()
    {
        var (dir, output) = Run(Plain);

        Assert.Contains("Updating CashPos config...", output);
        Assert.Contains("Installation Complete!", output);
        Assert.Contains("CashPos started", output);
        var log = Log(dir);
        Assert.Contains("Workstation is already on the latest 32 bit version", log);
        Assert.Contains("Workstation is already on the latest 64 bit version", log);
        Assert.Contains("Config file updated", log);

        var doc = new XmlDocument();
        doc.Load(Path.Combine(dir, "CashPos", "CashPos.exe.config"));
        var ns = new XmlNamespaceManager(doc.NameTable);
        ns.AddNamespace("b", "urn:schemas-microsoft-com:asm.v1");
        var assemblies = doc.SelectNodes("/configuration/runtime/b:assemblyBinding/b:dependentAssembly", ns)!;
        // The test expects sixteen added redirects, and the set below checks that each one names a
        // distinct assembly.
        Assert.Equal(16, assemblies.Count);
        var names = new HashSet<string>();
        foreach (XmlNode assembly in assemblies)
        {
            var identity = assembly.SelectSingleNode("b:assemblyIdentity", ns)!.Attributes!;
            var redirect = assembly.SelectSingleNode("b:bindingRedirect", ns)!.Attributes!;
            Assert.StartsWith("CrystalDecisions.", identity["name"]!.Value);
            names.Add(identity["name"]!.Value);
            Assert.Equal("692fbea5521e1304", identity["publicKeyToken"]!.Value);
            Assert.Equal("neutral", identity["culture"]!.Value);
            Assert.Equal("13.0.2000.0", redirect["oldVersion"]!.Value);
            Assert.Equal("13.0.4000.0", redirect["newVersion"]!.Value);
        }
        Assert.Equal(16, names.Count);
    }

    [Fact]
    public void LeavesConfigWithAssemblyBindingUnchanged()
    {
        var config = "<configuration>\n<runtime><assemblyBinding xmlns=\"urn:schemas-microsoft-com:asm.v1\"><dependentAssembly>" +
            "<assemblyIdentity name=\"{0}\" culture=\"neutral\" /></dependentAssembly></assemblyBinding></runtime>\n</configuration>";
        // With a Crystal binding already in place, the file must stay exactly as written, byte for
        // byte.
        var (dir, _) = Run(string.Format(config, "CrystalDecisions.Shared"));

        Assert.Equal(string.Format(config, "CrystalDecisions.Shared"), File.ReadAllText(Path.Combine(dir, "CashPos", "CashPos.exe.config")));
        Assert.Contains("Config file already contains assembly binding", Log(dir));

        // A binding for another assembly gains the Crystal redirects in the same runtime/assemblyBinding.
        (dir, _) = Run(string.Format(config, "Newtonsoft.Json"));
        var doc = new XmlDocument();
        doc.Load(Path.Combine(dir, "CashPos", "CashPos.exe.config"));
        Assert.Equal(1, doc.GetElementsByTagName("runtime").Count);
        Assert.Equal(1, doc.GetElementsByTagName("assemblyBinding").Count);
        // The one existing dependentAssembly plus the sixteen added ones gives 17.
        Assert.Equal(17, doc.GetElementsByTagName("dependentAssembly").Count);
    }

    [Fact]
    public void MarksWorkstationAndRefusesMissingConfig()
    {
        var (dir, output) = Run(null);

        // The expected path joins folder and file name with a backslash, matching how the exe
        // builds it.
        Assert.Contains("Config file not found. Path = " + Path.Combine(dir, "CashPos") + "\\CashPos.exe.config", output);
        Assert.Contains("Installation has not completed.", output);
        // The marker file is written even though the run stops because the config is missing.
        Assert.True(File.Exists(Path.Combine(dir, "CashPos", "CrystalUpdaterHasRun.txt")));
        Assert.DoesNotContain("CashPos started", output);

        (_, output) = Run(null, withArg: false);
        Assert.Contains("CashPos path: C:\\Cashpos\\", output);
        Assert.Contains("Config file not found. Path = C:\\Cashpos\\CashPos.exe.config", output);
    }

    [Fact]
    public void RefusesMissingInstaller()
    {
        var (_, output) = Run(Plain, msi64: false);

        Assert.Contains("Installer file not found. Path = ", output);
        Assert.Contains("CR13SP26MSI32_0-10010309.MSI and ", output);
        Assert.Contains("Installation has not completed.", output);
    }

    [Fact]
    public void RefusesRuntimeOutsideScope()
    {
        // Only the 32-bit version differs from the default here; the 64-bit value stays at
        // 13.0.26.
        var (_, output) = Run(Plain, v32: "13.0.5");
        Assert.Contains("Currently installed 32 bit installation does not match the scoped criteria. Version = 13.0.5", output);
        Assert.Contains("Installation has not completed.", output);

        (_, output) = Run(Plain, v32: null, v64: null, display64: "13.0.3");
        Assert.Contains("Currently installed 64 bit installation does not match the scoped criteria. Version = 13.0.3", output);
    }

    [Fact]
    public void ReportsUnexpectedError()
    {
        // A config that cannot be parsed as XML drives the updater into its general error path
        // instead of a specific check.
        var (dir, output) = Run("not xml");

        Assert.Contains("There was an error, see log for details.", output);
        Assert.Contains("Exception: ", Log(dir));
        Assert.Contains("Installation has not completed.", output);
        Assert.DoesNotContain("CashPos started", output);
    }

    [Fact]
    public void AsksForManualStartWithoutCashPosExe()
    {
        // The config is still updated here; only the final launch of CashPos fails.
        var (_, output) = Run(Plain, cashPosExe: false);

        Assert.Contains("Updating CashPos config...", output);
        Assert.Contains("CashPos could not be started automatically, please start the application manually", output);
    }
}
