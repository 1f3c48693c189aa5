/*
 * Updates or installs the 32-bit and 64-bit Crystal Reports runtimes on a CashPos workstation,
 * then adds assembly binding redirects to the CashPos config file. Main resolves the CashPos
 * folder, writes a marker file and calls RunCrystalUpdate. RunCrystalUpdate reads the installed
 * versions from the registry and picks msiexec uninstall and install commands. It runs each
 * command through RunInstall and blocks in InstallWait until Windows Installer finishes. After
 * installing, it re-reads the registry and rewrites the config through UpdateConfig only when the
 * versions match UpdateVersion; errors pass through LogErr into HadErr and CompletionMessage,
 * which Main checks last to decide between starting CashPos and pausing for a keypress.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Xml;
using Microsoft.Win32;
using System.IO;

namespace CashPosCrystalUpdater
{
    class Program
    {
        static string AppName = "CashPos Crystal Reports Updater";
        /// <summary>
        /// Target runtime version, compared as a plain string against registry values, so a
        /// workstation counts as current only on an exact match with "13.0.26".
        /// </summary>
        static string UpdateVersion = "13.0.26";
        /// <summary>
        /// Log file name, which Log resolves against the updater's own directory, not against the
        /// CashPos folder.
        /// </summary>
        static string LogFile = "log.txt";
        /// <summary>
        /// CashPos folder with a trailing backslash, set once in Main before any other method runs,
        /// because the config, marker and startup paths are all built by appending to it.
        /// </summary>
        static string CashPosInstall = "";
        static string config_path = "CashPos.exe.config";

        /// <summary>
        /// Replaced by LogErr on failure, so Main must print it only after RunCrystalUpdate has
        /// returned.
        /// </summary>
        static string CompletionMessage = "Installation Complete!";
        /// <summary>
        /// msiexec display options: "/qb" shows basic progress UI and "/qn" shows none; only index
        /// 0 is read.
        /// </summary>
        static string[] quiet_mode_install = new string[2] { "/qb", "/qn" };
        static string cashpos_startup = "CashPos.exe";

        /// <summary>
        /// Set by LogErr; Main reads it to choose between pausing and launching CashPos.
        /// </summary>
        static bool HadErr = false;

        static void Main(string[] args)
        {
            Console.Title = AppName;
            Console.WriteLine(string.Format("=============Starting {0}: {1}=============", AppName, DateTime.Now));
            Console.WriteLine("");
            
            // The first argument is the CashPos folder without a trailing separator, so
            // "D:\Apps\CashPos" becomes "D:\Apps\CashPos\"; with no arguments the fixed default
            // folder is used.
            if (args.Length > 0)
            {
                CashPosInstall = args[0] + "\\";
            }
            else
            {
                CashPosInstall = "C:\\Cashpos\\";
            }

            Console.WriteLine("CashPos path: " + CashPosInstall);

            // The marker is written before the update, so a successful fresh install, which
            // deletes it, finds it in place.
            WorkStationHasRun();

            RunCrystalUpdate();

            Log("Exiting application");
            Console.WriteLine("");
            Console.WriteLine(CompletionMessage);
            Console.WriteLine("");

            // On error the window stays open so the user can read the messages; otherwise CashPos
            // is started and the updater exits without waiting for it.
            if (HadErr)
            {
                Console.WriteLine("Press any key to continue...");
                Console.ReadKey();
            }
            else 
            {
                if (File.Exists(CashPosInstall + cashpos_startup) && !HadErr)
                {
                    Process.Start(CashPosInstall + cashpos_startup);
                }
                else
                {
                    Console.WriteLine("CashPos could not be started automatically, please start the application manually once this window has been closed.");
                    Console.WriteLine("Press any key to continue...");
                    Console.ReadKey();
                }
            }
        }

        /// <summary>
        /// Chooses between upgrade and fresh install from the registry versions and runs msiexec in
        /// a fixed order: uninstall old 32-bit, uninstall old 64-bit, install 32-bit, install
        /// 64-bit, then the config. Each command is followed by InstallWait, because Windows
        /// Installer runs one installation at a time and each step needs the previous one to be
        /// finished. Each failure path reports through LogErr.
        /// </summary>
        static void RunCrystalUpdate()
        {
            // The installer packages are expected in an Installers folder beside the updater
            // executable, not in the CashPos folder.
            string CashPosInstaller = AppDomain.CurrentDomain.BaseDirectory + "Installers\\";
            string CashPosInstaller32 = CashPosInstaller + "CR13SP26MSI32_0-10010309.MSI";
            string CashPosInstaller64 = CashPosInstaller + "CR13SP26MSI64_0-10010309.MSI";

            if (!File.Exists(CashPosInstall + config_path))
            {
                LogErr(string.Format("Config file not found. Path = {0}", CashPosInstall + config_path));
                return;
            }
            // Both packages must exist even on a 32-bit OS, where only the 32-bit one is used.
            if (!File.Exists(CashPosInstaller32) || !File.Exists(CashPosInstaller64))
            {
                LogErr(string.Format("Installer file not found. Path = {0} and {1}", CashPosInstaller32, CashPosInstaller64));
                return;
            }
            try {
                //READ ABOUT QB & QN HERE:  https://msdn.microsoft.com/en-us/library/aa367988(v=vs.85).aspx
                var version32 = GetVersion32();
                var version64 = GetVersion64();
                string quietmode = quiet_mode_install[0];

                if (version32 != "")
                {
                    Log(string.Format("32 bit version found: {0}", version32));
                }
                if (version64 != "")
                {
                    Log(string.Format("64 bit version found: {0}", version64));
                }

                string install32 = string.Format("msiexec /i \"{0}\" {1}", CashPosInstaller32, quietmode);
                string install64 = string.Format("msiexec /i \"{0}\" {1}", CashPosInstaller64, quietmode);

                //13.0.1
                string uninstall32v13_0_1 = "msiexec /x {083988D7-BDA9-4244-983B-409A634BBC09} " + quietmode;
                
                //13.0.7
                string uninstall32v13_0_7 = "msiexec /x {A5C0BFEA-E59D-4245-A970-81BC16232221} " + quietmode;
                
                //13.0.0.99
                string uninstall64v13_0_0_99 = "msiexec /x {0441D301-5C34-4DC6-B7C8-0727344AA220} " + quietmode;

                //13.0.10
                string uninstall64v13_0_10 = "msiexec /x {9EFF1F10-990C-4DE8-A4C7-7EEE1952F159} " + quietmode;

                // These stay empty when the installed version has no known uninstall command; the
                // checks below turn that into an error unless the version is already current.
                string Uninstall32 = "";
                string Uninstall64 = "";

                switch(version32)
                {
                    case "13.0.1":
                        Uninstall32 = uninstall32v13_0_1;
                        break;
                    case "13.0.7":
                        Uninstall32 = uninstall32v13_0_7;
                        break;
                }

                switch (version64)
                {
                    case "13.0.0.99":
                        Uninstall64 = uninstall64v13_0_0_99;
                        break;
                    case "13.0.10":
                        Uninstall64 = uninstall64v13_0_10;
                        break;
                }

                // Leaves the workstation untouched when an existing runtime is neither current nor
                // a known version. For example, version32 "13.0.20" matches no case, so
                // Uninstall32 stays empty and the method logs an error and returns before any
                // uninstall or install runs.
                if(version32 != "" && version32 != UpdateVersion && Uninstall32 == "")
                {
                    LogErr(string.Format("Currently installed 32 bit installation does not match the scoped criteria. Version = {0}", version32));
                    return;
                }
                if (version64 != "" && version64 != UpdateVersion && Uninstall64 == "")
                {
                    LogErr(string.Format("Currently installed 64 bit installation does not match the scoped criteria. Version = {0}", version64));
                    return;
                }

                // Upgrade path: at least one runtime is present. For example, on a 64-bit OS with
                // version32 "13.0.7" and version64 "13.0.10", both old versions are uninstalled,
                // both new packages are installed, and then the config is updated.
                if(version32 != "" || version64 != "")
                {
                    if(version32 != UpdateVersion && version32 != "")
                    {
                        Console.WriteLine(string.Format("Uninstalling 32 bit version: {0}... please wait...", version32));
                        RunInstall(Uninstall32);
                        InstallWait();
                    }

                    // The 64-bit runtime is handled only on a 64-bit OS; on a 32-bit OS version64
                    // plays no part here.
                    if (Environment.Is64BitOperatingSystem)
                    {
                        if (version64 != UpdateVersion && version64 != "")
                        {
                            Console.WriteLine(string.Format("Uninstalling 64 bit version: {0}... please wait...", version64));
                            RunInstall(Uninstall64);
                            InstallWait();
                        }
                    }

                    // This also covers a missing 32-bit runtime: "" differs from UpdateVersion, so
                    // the package is installed, as happens when only the 64-bit runtime was found.
                    if (version32 != UpdateVersion)
                    {
                        Console.WriteLine(string.Format("Installing 32 bit version: {0}... please wait...", UpdateVersion));
                        Log(string.Format("Installing 32 bit version: {0}", UpdateVersion));
                        RunInstall(install32);
                        InstallWait();
                    }
                    else
                    {
                        Log("Workstation is already on the latest 32 bit version");
                    }

                    if (Environment.Is64BitOperatingSystem)
                    {
                        if (version64 != UpdateVersion)
                        {
                            Console.WriteLine(string.Format("Installing 64 bit version: {0}... please wait...", UpdateVersion));
                            Log(string.Format("Installing 64 bit version: {0}", UpdateVersion));
                            RunInstall(install64);
                            InstallWait();
                        }
                        else
                        {
                            Log("Workstation is already on the latest 64 bit version");
                        }
                    }

                    // The versions are read again from the registry, so the config changes only
                    // when the installs actually registered UpdateVersion; otherwise the config is
                    // left as it was.
                    if (Environment.Is64BitOperatingSystem)
                    {
                        if (GetVersion32() == UpdateVersion && GetVersion64() == UpdateVersion)
                        {
                            Console.WriteLine("Updating CashPos config...");
                            UpdateConfig();
                        }
                    }
                    else
                    {
                        if (GetVersion32() == UpdateVersion)
                        {
                            Console.WriteLine("Updating CashPos config...");
                            UpdateConfig();
                        }
                    }
                }
                else
                {
                    //INSTALL CASE
                    Log("No update required, installing");

                    // Fresh install: neither runtime was found, so nothing is uninstalled.
                    if (Environment.Is64BitOperatingSystem)
                    {
                        Log("64 bit OS detected, installing 32bit and 64bit");

                        Console.WriteLine(string.Format("Installing 32 bit version: {0}... please wait...", UpdateVersion));
                        RunInstall(install32);
                        InstallWait();

                        Console.WriteLine(string.Format("Installing 64 bit version: {0}... please wait...", UpdateVersion));
                        RunInstall(install64);
                        InstallWait();


                        if (GetVersion32() == UpdateVersion && GetVersion64() == UpdateVersion)
                        {
                            Console.WriteLine("Updating CashPos config...");
                            UpdateConfig();

                            // The marker written by WorkStationHasRun is removed only after a
                            // verified fresh install and config update.
                            File.Delete(CashPosInstall + "CrystalUpdaterHasRun.txt");
                        }
                    }
                    else
                    {
                        Log("32 bit OS detected, installing 32bit");

                        Console.WriteLine(string.Format("Installing 32 bit version: {0}... please wait...", UpdateVersion));
                        RunInstall(install32);
                        InstallWait();

                        if (GetVersion32() == UpdateVersion)
                        {
                            Console.WriteLine("Updating CashPos config...");
                            UpdateConfig();

                            File.Delete(CashPosInstall + "CrystalUpdaterHasRun.txt");
                        }
                    }
                }
            } catch (Exception e){
                // Any exception from registry, process or XML work ends up here. The full text
                // goes only to the log, while the console gets a short message and HadErr is set.
                Log("Exception: " + e.ToString());
                LogErr("There was an error, see log for details.");
            }
        }

        /// <summary>
        /// Reads the 32-bit runtime version from the 32-bit registry view and returns "" when the
        /// key or the CRRuntime32Version value is missing.
        /// </summary>
        static string GetVersion32()
        {
            string version = "";

            //32-bit
            using (RegistryKey view32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            {
                // On a 64-bit OS the path names WOW6432Node explicitly.
                using (RegistryKey key = view32.OpenSubKey(@"SOFTWARE\" + (Environment.Is64BitOperatingSystem ? @"WOW6432Node\" : "") + @"SAP BusinessObjects\Crystal Reports for .NET Framework 4.0\Crystal Reports"))
                {
                    if (key != null)
                    {
                        Object o = key.GetValue("CRRuntime32Version");
                        if (o != null)
                        {
                            version = o.ToString();
                        }
                    }
                }
            }

            return version;
        }
        /// <summary>
        /// Reads the 64-bit runtime version from the 64-bit registry view and returns "" when
        /// neither source has a value.
        /// </summary>
        static string GetVersion64()
        {
            //64-bit Version
            string version = "";
            using (RegistryKey view64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                using (RegistryKey key = view64.OpenSubKey(@"SOFTWARE\SAP BusinessObjects\Crystal Reports for .NET Framework 4.0\Crystal Reports"))
                {
                    if (key != null)
                    {
                        Object o = key.GetValue("CRRuntime64Version");
                        if (o != null)
                        {
                            version = o.ToString();
                        }
                    }
                }
                if(version == "")
                {
                    using (RegistryKey key2 = view64.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{0441D301-5C34-4DC6-B7C8-0727344AA220}"))
                    {
                        if (key2 != null)
                        {
                            Object o = key2.GetValue("DisplayVersion");
                            if (o != null)
                            {
                                version = o.ToString();
                            }
                        }
                    }
                }
            }
            return version;
        }

        /// <summary>
        /// Adds binding redirects for the CrystalDecisions assemblies to the CashPos config,
        /// reusing the runtime and assemblyBinding elements when they exist and creating them when
        /// they don't.
        /// </summary>
        static void UpdateConfig()
        {
            Log("Updating config file");
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(CashPosInstall + config_path);
            //<assemblyBinding xmlns="urn:schemas-microsoft-com:asm.v1">
            //  <dependentAssembly>
            //    <assemblyIdentity name="CrystalDecisions.CrystalReports.Engine" publicKeyToken="692fbea5521e1304" culture="neutral" />
            //    <bindingRedirect oldVersion="13.0.2000.0" newVersion="13.0.4000.0" />
            //  </dependentAssembly>
            //</assemblyBinding>

            XmlElement runtime = (XmlElement)xmlDoc.SelectSingleNode("//configuration/runtime") ?? xmlDoc.CreateElement("runtime");
            // Only the first assemblyBinding under runtime is used, and the new entries are
            // appended to it.
            XmlElement assemblyBinding = (XmlElement)runtime.GetElementsByTagName("assemblyBinding")[0] ?? xmlDoc.CreateElement("assemblyBinding", "urn:schemas-microsoft-com:asm.v1");
            assemblyBinding.SetAttribute("xmlns", "urn:schemas-microsoft-com:asm.v1");

            // local-name() matches assemblyIdentity in any namespace. Any existing
            // CrystalDecisions entry anywhere in the file, even for a single assembly, therefore
            // skips all sixteen additions and leaves the file unsaved, so a rerun never adds
            // duplicates.
            if (xmlDoc.SelectNodes("//*[local-name()='assemblyIdentity'][starts-with(@name, 'CrystalDecisions.')]").Count > 0)
            {
                Log("Config file already contains assembly binding");
            }
            else
            {
                assemblyBinding.AppendChild(CreateDependantAssembly(xmlDoc, "CrystalDecisions.CrystalReports.Engine"));
                assemblyBinding.AppendChild(CreateDependantAssembly(xmlDoc, "CrystalDecisions.ReportSource"));
                assemblyBinding.AppendChild(CreateDependantAssembly(xmlDoc, "CrystalDecisions.Shared"));
                assemblyBinding.AppendChild(CreateDependantAssembly(xmlDoc, "CrystalDecisions.Web"));
                assemblyBinding.AppendChild(CreateDependantAssembly(xmlDoc, "CrystalDecisions.Windows.Forms"));
                assemblyBinding.AppendChild(CreateDependantAssembly(xmlDoc, "CrystalDecisions.ReportAppServer.ClientDoc"));
                assemblyBinding.AppendChild(CreateDependantAssembly(xmlDoc, "CrystalDecisions.ReportAppServer.CommonControls"));
                assemblyBinding.AppendChild(CreateDependantAssembly(xmlDoc, "CrystalDecisions.ReportAppServer.CommonObjectModel"));
                assemblyBinding.AppendChild(CreateDependantAssembly(xmlDoc, "CrystalDecisions.ReportAppServer.Controllers"));
                assemblyBinding.AppendChild(CreateDependantAssembly(xmlDoc, "CrystalDecisions.ReportAppServer.CubeDefModel"));
                assemblyBinding.AppendChild(CreateDependantAssembly(xmlDoc, "CrystalDecisions.ReportAppServer.DataDefModel"));
                assemblyBinding.AppendChild(CreateDependantAssembly(xmlDoc, "CrystalDecisions.ReportAppServer.DataSetConversion"));
                assemblyBinding.AppendChild(CreateDependantAssembly(xmlDoc, "CrystalDecisions.ReportAppServer.ObjectFactory"));
                assemblyBinding.AppendChild(CreateDependantAssembly(xmlDoc, "CrystalDecisions.ReportAppServer.Prompting"));
                assemblyBinding.AppendChild(CreateDependantAssembly(xmlDoc, "CrystalDecisions.ReportAppServer.ReportDefModel"));
                assemblyBinding.AppendChild(CreateDependantAssembly(xmlDoc, "CrystalDecisions.ReportAppServer.XmlSerialize"));
                runtime.AppendChild(assemblyBinding);
                // AppendChild moves a node that is already in the tree, so an existing runtime
                // element becomes the last child of configuration, and a new one is attached
                // there. A document without a configuration element throws here, and the catch in
                // RunCrystalUpdate reports it.
                xmlDoc.SelectSingleNode("//configuration").AppendChild(runtime);
                xmlDoc.Save(CashPosInstall + config_path);
                Log("Config file updated");
            }
        }

        /// <summary>
        /// Builds one dependentAssembly element that pairs the identity for _name with the
        /// redirect, in the same asm.v1 namespace as assemblyBinding.
        /// </summary>
        static XmlElement CreateDependantAssembly(XmlDocument xmlDoc, string _name) {
            XmlElement dependentAssembly = xmlDoc.CreateElement("dependentAssembly", "urn:schemas-microsoft-com:asm.v1");
            dependentAssembly.AppendChild(CreateAssemblyIdentity(xmlDoc, _name));
            dependentAssembly.AppendChild(CreateBindingRedirect(xmlDoc));
            return dependentAssembly;
        }
        static XmlElement CreateAssemblyIdentity(XmlDocument xmlDoc, string _name)
        {
            XmlElement assemblyIdentity = xmlDoc.CreateElement("assemblyIdentity", "urn:schemas-microsoft-com:asm.v1");
            assemblyIdentity.SetAttribute("name", _name);
            assemblyIdentity.SetAttribute("publicKeyToken", "692fbea5521e1304");
            assemblyIdentity.SetAttribute("culture", "neutral");
            return assemblyIdentity;
        }
        /// <summary>
        /// Every assembly gets the same fixed pair of old and new versions.
        /// </summary>
        static XmlElement CreateBindingRedirect(XmlDocument xmlDoc)
        {
            XmlElement bindingRedirect = xmlDoc.CreateElement("bindingRedirect", "urn:schemas-microsoft-com:asm.v1");
            bindingRedirect.SetAttribute("oldVersion", "13.0.2000.0");
            bindingRedirect.SetAttribute("newVersion", "13.0.4000.0");
            return bindingRedirect;
        }

        /// <summary>
        /// Runs the command through cmd.exe /C in a hidden window and returns at once without
        /// waiting, so callers follow it with InstallWait.
        /// </summary>
        static void RunInstall(string command)
        {
            Process process = new Process();
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            startInfo.FileName = "cmd.exe";
            startInfo.Arguments = "/C " + command;
            process.StartInfo = startInfo;
            process.Start();
        }

        /// <summary>
        /// Follows the msiexec just launched through the global _MSIExecute mutex, which Windows
        /// Installer holds while an installation runs. The first loop polls until the mutex can be
        /// opened, meaning the installer has started. The second loop polls until opening fails,
        /// meaning it has finished.
        /// </summary>
        static void InstallWait()
        {
            Log("Waiting for installer to start");
            //check if executing
            bool executing = false;
            do
            {
                try
                {
                    using (Mutex.OpenExisting("Global\\_MSIExecute"))
                    {
                        executing = true;
                    }
                }
                catch (Exception)
                {
                    // OpenExisting throws when the mutex does not exist, and any exception here,
                    // including an access failure, counts as not running.
                    executing = false;
                }
            } while (executing == false);

            Log("Waiting for installer to complete");
            //check when	completed
            executing = true;
            // executing was set back to true just before this loop, so it starts in the waiting
            // state.
            do
            {
                try
                {
                    using (Mutex.OpenExisting("Global\\_MSIExecute"))
                    {
                        executing = true;
                    }
                }
                catch (Exception)
                {
                    executing = false;
                }
            } while (executing == true);

            Log("Installer completed");
        }

        /// <summary>
        /// Appends a timestamped line to the log beside the executable, writing a header first when
        /// the file is new. Exceptions are swallowed, so a logging failure never interrupts the
        /// update.
        /// </summary>
        static void Log(string str)
        {
            try
            {
                string LogPath = AppDomain.CurrentDomain.BaseDirectory + LogFile;
                
                FileInfo fInfo = new FileInfo(LogPath);

                if (!File.Exists(LogPath))
                {
                    using (StreamWriter sw = fInfo.CreateText())
                    {
                        sw.WriteLine("Crystal Updater Log File: " + DateTime.Now.ToString());
                        sw.WriteLine("");
                    }
                }

                using (StreamWriter sw = fInfo.AppendText())
                {
                    sw.WriteLine(DateTime.Now.ToString() + ": " + str);
                }
            }
            catch (Exception)
            {
                return;
            }
        }

        /// <summary>
        /// Records a failure: sets HadErr, logs and prints the message, and replaces
        /// CompletionMessage, which Main prints after RunCrystalUpdate returns.
        /// </summary>
        static void LogErr(string str)
        {
            HadErr = true;
            Log(str);
            Console.WriteLine(str);
            CompletionMessage = "Installation has not completed.";
        }


        /// <summary>
        /// Creates the marker file in the CashPos folder if it is missing; an existing file is left
        /// as it is and any I/O failure is ignored.
        /// </summary>
        static void WorkStationHasRun()
        {
            try
            {
                string HasRunPath = CashPosInstall + "CrystalUpdaterHasRun.txt";
                
                FileInfo fInfo = new FileInfo(HasRunPath);

                if (!File.Exists(HasRunPath))
                {
                    using (StreamWriter sw = fInfo.CreateText())
                    {
                        sw.WriteLine("");
                    }
                }
            }
            catch (Exception)
            {
                return;
            }
        }
    }
}
