using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Xunit;

// Each test starts the built service through the SCM stand-in, on HKLM keys and USB device folders
// that it lays out itself and removes afterwards.
public class ServiceTests : IDisposable
{
    const string Printers = @"SYSTEM\CurrentControlSet\Control\Print\Printers\";
    const string PrintEnum = @"SYSTEM\CurrentControlSet\Enum\SWD\PRINTENUM\";
    const string Interfaces = @"SYSTEM\CurrentControlSet\Control\DeviceClasses\{0ecef634-6ef0-472a-8085-5ad023ecbccd}\";
    const string Usb = @"SYSTEM\CurrentControlSet\Enum\USB\";
    const string Kube = "Custom KUBE 80mm (200dpi)";
    /// <summary>
    /// These keys are in the cleanup list from the start, so Dispose removes them even in tests
    /// that never lay them.
    /// </summary>
    static readonly string[] KubeCopies = { Printers + Kube, @"SYSTEM\ControlSet001\Control\Print\Printers\" + Kube,
        @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Print\Printers\" + Kube };

    readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
    readonly List<string> keys = new List<string>(KubeCopies);

    public ServiceTests()
    {
        // The service's event log entries are written under folder/log, which Logged searches.
        Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(folder, "log"));
        // The watcher reads this setting on every poll, so it must be set before the service
        // starts.
        Environment.SetEnvironmentVariable("USB_DEVICES_FOLDER", Path.Combine(folder, "usb"));
        Directory.CreateDirectory(Path.Combine(folder, "usb"));
    }

    public void Dispose()
    {
        // Passing false means a listed key that was never created, or was already deleted by the
        // service, raises no error.
        foreach (string key in keys)
            Registry.LocalMachine.DeleteSubKeyTree(key, false);
        Directory.Delete(folder, true);
    }

    [Fact]
    public void StartLogsAndStopEndsTheWatchers()
    {
        using (Service service = new Service())
        {
            // No waiting is needed here, because the Service constructor returns only after
            // OnStart has returned.
            Assert.True(Logged("OnStart Start"));
        }
        Assert.True(Logged("OnStop Start"));
        // Dispose has already run OnStop, so a device plugged now must produce no insert event if
        // the watchers have stopped.
        Plug("0b3c", "0017", "S1");
        Thread.Sleep(3000);
        Assert.False(Logged("Device Insert Event"));
    }

    [Fact]
    public void Command128DeletesOnlyThePR2Keys()
    {
        Lay(PrintEnum + "PR2", "FriendlyName", "Midetia PR2 #2");
        Lay(PrintEnum + "Other", "FriendlyName", "Other printer");
        Lay(Interfaces + @"##?#SWD#PRINTENUM#PR2");
        Lay(Interfaces + @"##?#SWD#PRINTENUM#Other");
        Lay(@"SYSTEM\CurrentControlSet\Enum\USBPRINT\MidetiaPR2");
        Lay(Usb + "VID_0B3C&PID_0001");
        Lay(@"SYSTEM\CurrentControlSet\Control\Print\Monitors\Midetia PR2 Language Monitor");

        // Send returns once OnCustomCommand(128) has returned, so the checks below see its
        // finished work.
        using (Service service = new Service())
            service.Send(128);

        Assert.False(Exists(PrintEnum + "PR2") || Exists(Interfaces + "##?#SWD#PRINTENUM#PR2"));
        Assert.True(Exists(PrintEnum + "Other") && Exists(Interfaces + "##?#SWD#PRINTENUM#Other"));
        Assert.False(Exists(@"SYSTEM\CurrentControlSet\Enum\USBPRINT\MidetiaPR2") || Exists(Usb + "VID_0B3C&PID_0001"));
        Assert.False(Exists(@"SYSTEM\CurrentControlSet\Control\Print\Monitors\Midetia PR2 Language Monitor"));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Command129DeletesThePRT100KeysThenItsFiles(bool iniDenied)
    {
        Lay(PrintEnum + "KUBE", "FriendlyName", Kube);
        Lay(PrintEnum + "PR2", "FriendlyName", "Midetia PR2");
        Lay(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Print\PrinterMigration\1", "QueueName", Kube);
        Lay(Usb + "VID_0B3C&PID_0017");
        Lay(@"SYSTEM\CurrentControlSet\Control\Print\Environments\Windows x64\Print Processors\POSPrintPROCESS");
        // Environment.SpecialFolder.System is empty under Mono: the names resolve in the working folder.
        string[] files = { @"\PRT100_UI.ini", @"\Spool\drivers\x64\3\PRT100Enhanced.DLL",
            @"\Spool\drivers\x64\3\PRT100Enhanced.GPD", @"\Spool\drivers\x64\3\PRT100Enhanced.BUD" };
        foreach (string file in files)
            File.WriteAllText(file, "");

        // An immutable file cannot be deleted, not even by root. Mono splits the arguments as a shell does.
        if (iniDenied)
            Run("chattr", @"+i \\PRT100_UI.ini");
        // The finally clears the immutable flag even when an assertion in the service fails, so no
        // undeletable file is left in the working folder.
        try
        {
            using (Service service = new Service())
                service.Send(129);
        }
        finally
        {
            if (iniDenied)
                Run("chattr", @"-i \\PRT100_UI.ini");
        }

        Assert.False(Exists(PrintEnum + "KUBE") || Exists(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Print\PrinterMigration\1"));
        Assert.True(Exists(PrintEnum + "PR2"));
        Assert.False(Exists(Usb + "VID_0B3C&PID_0017"));
        Assert.False(Exists(@"SYSTEM\CurrentControlSet\Control\Print\Environments\Windows x64\Print Processors\POSPrintPROCESS"));
        // When the ini was made immutable, Skip(1) drops it, since it is the first entry; every
        // other file must be gone in both cases.
        Assert.DoesNotContain(files.Skip(iniDenied ? 1 : 0), File.Exists);
        // The error must be logged exactly when the ini could not be deleted.
        Assert.Equal(iniDenied, Logged("DeletePRT100Files Delete file error"));
    }

    [Fact]
    public void Command130DeletesOnlyTheScanKeys()
    {
        Lay(Usb + "VID_0B3C&PID_0037");
        Lay(Usb + "VID_0B3C&PID_0001");

        using (Service service = new Service())
            service.Send(130);

        Assert.False(Exists(Usb + "VID_0B3C&PID_0037"));
        Assert.True(Exists(Usb + "VID_0B3C&PID_0001"));
    }

    [Fact]
    public void InsertOfThePRT100SetsAttributesInTheThreeCopies()
    {
        // Only the first copy is laid. Open returns null for a missing key, so the check below
        // needs the service to write the other two copies as well.
        Lay(KubeCopies[0], "Attributes", 0);

        using (Service service = new Service())
        {
            Plug("0b3c", "0017", "S1");
            Assert.True(WaitFor(() => Logged("Modify Registry info for Kube")));
        }

        foreach (string key in KubeCopies)
            Assert.Equal(4608, Open(key).GetValue("Attributes"));
    }

    [Fact]
    public void InsertOfAnotherDeviceKeepsWatchingForThePRT100()
    {
        Lay(KubeCopies[0], "Attributes", 0);

        using (Service service = new Service())
        {
            Plug("1d6b", "0002", "S2");
            Assert.True(WaitFor(() => Logged("Device Insert Event")));
            // The other device's insert event must leave Attributes at 0.
            Assert.Equal(0, Open(KubeCopies[0]).GetValue("Attributes"));
            Plug("0b3c", "0017", "S1");
            Assert.True(WaitFor(() => Logged("Modify Registry info for Kube")));
        }
    }

    [Fact]
    public void RemovePrintsTheRemovedDevice()
    {
        StringWriter output = new StringWriter();
        TextWriter console = Console.Out;
        // Synchronized because the service writes from the watcher's thread while the test reads
        // the output.
        Console.SetOut(TextWriter.Synchronized(output));
        try
        {
            // Plugged before the service starts, so the watcher's first snapshot holds R1 and
            // deleting the folder produces a removal.
            Plug("0b3c", "0037", "R1");
            using (Service service = new Service())
            {
                Directory.Delete(Path.Combine(folder, "usb", "R1"), true);
                // The DeviceID is built from the trimmed, upper-cased ids: "0b3c\n" becomes 0B3C
                // and "0037\n" stays 0037, giving USB\VID_0B3C&PID_0037\R1.
                Assert.True(WaitFor(() => Logged("Device Remove Event") && output.ToString().Contains(@"DeviceID = USB\VID_0B3C&PID_0037\R1")));
            }
        }
        finally
        {
            Console.SetOut(console);
        }
    }

    [Fact]
    public void InstallutilRunsTheServiceInstaller()
    {
        Assert.Contains("OnAfterInstall", Run("mono", "/usr/lib/mono/4.5/installutil.exe VelroNo.exe"));
        Assert.Contains("OnAfterUninstall", Run("mono", "/usr/lib/mono/4.5/installutil.exe /u VelroNo.exe"));
    }

    void Lay(string key, string name = null, object value = null)
    {
        // The key is recorded before it is created, so Dispose also covers a key the test laid and
        // the service then deleted.
        keys.Add(key);
        using (RegistryKey created = Registry.LocalMachine.CreateSubKey(key))
        {
            if (name != null)
                created.SetValue(name, value);
        }
    }

    static RegistryKey Open(string key)
    {
        return Registry.LocalMachine.OpenSubKey(key);
    }

    static bool Exists(string key)
    {
        return Open(key) != null;
    }

    void Plug(string vendor, string product, string serial)
    {
        string device = Directory.CreateDirectory(Path.Combine(folder, "usb", serial)).FullName;
        File.WriteAllText(Path.Combine(device, "idVendor"), vendor + "\n");
        File.WriteAllText(Path.Combine(device, "idProduct"), product + "\n");
        File.WriteAllText(Path.Combine(device, "serial"), serial + "\n");
    }

    bool Logged(string message)
    {
        string log = Path.Combine(folder, "log");
        // Returns false while the log folder does not exist, that is, before the first entry is
        // written.
        return Directory.Exists(log) && Directory.GetFiles(log, "*.log", SearchOption.AllDirectories)
            .Any(f => File.ReadAllText(f).Contains(message));
    }

    static bool WaitFor(Func<bool> condition)
    {
        Stopwatch clock = Stopwatch.StartNew();
        // Polls every 200 ms for up to 20 seconds. The final check lets a condition met at the
        // deadline still count.
        while (!condition() && clock.Elapsed.TotalSeconds < 20)
            Thread.Sleep(200);
        return condition();
    }

    static string Run(string command, string arguments)
    {
        using (Process process = Process.Start(new ProcessStartInfo(command, arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
        {
            // The output is read to the end before WaitForExit, so a child that fills the pipe
            // cannot block.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
            return output;
        }
    }

    // The service run by the SCM stand-in in this process: the stand-in reads its commands from
    // here, and asks for the next one only once OnStart or the command before has returned.
    sealed class Service : TextReader
    {
        readonly BlockingCollection<string> commands = new BlockingCollection<string>();
        readonly SemaphoreSlim waiting = new SemaphoreSlim(0);
        readonly Thread host;

        public Service()
        {
            host = new Thread(() => new ServiceControlManager(this).Run("VelroNo.exe"));
            host.Start();
            Assert.True(waiting.Wait(30000), "OnStart did not return");
        }

        public override string ReadLine()
        {
            // Each call shows that OnStart or the previous command has returned. The first call
            // releases the constructor's wait, and later calls release Send's.
            waiting.Release();
            return commands.Take();
        }

        public void Send(int command)
        {
            commands.Add(command.ToString());
            Assert.True(waiting.Wait(30000), "command did not return");
        }

        protected override void Dispose(bool disposing)
        {
            commands.Add("stop");
            host.Join();
        }
    }
}
