// Stand-in for the Windows service control manager, which this machine lacks. It starts the service
// exe named on its command line through the exe's own Main, as mono-service does (Mono's
// ServiceBase.Run hands the services to the host set in ServiceBase.RunService), calls OnStart,
// then sends each number read on standard input as a custom command (like sc control), and calls
// OnStop on "stop" or at the end of the input.
using System;
using System.IO;
using System.Reflection;
using System.ServiceProcess;

public class ServiceControlManager
{
    readonly TextReader commands;

    public ServiceControlManager(TextReader commands)
    {
        this.commands = commands;
    }

    static void Main(string[] args)
    {
        new ServiceControlManager(Console.In).Run(args[0]);
    }

    public void Run(string serviceExe)
    {
        FieldInfo host = typeof(ServiceBase).GetField("RunService", BindingFlags.Static | BindingFlags.NonPublic);
        host.SetValue(null, Delegate.CreateDelegate(host.FieldType, this, "Serve"));
        Assembly.LoadFrom(serviceExe).EntryPoint.Invoke(null, new object[] { new string[0] });
    }

    void Serve(ServiceBase[] services)
    {
        foreach (ServiceBase service in services)
        {
            Control(service, "OnStart", new object[] { new string[0] });
            Console.WriteLine(service.ServiceName + " started");
        }
        string line;
        while ((line = commands.ReadLine()) != null && line.Trim() != "stop")
        {
            foreach (ServiceBase service in services)
                Control(service, "OnCustomCommand", int.Parse(line));
        }
        foreach (ServiceBase service in services)
            Control(service, "OnStop");
    }

    static void Control(ServiceBase service, string handler, params object[] args)
    {
        typeof(ServiceBase).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, args);
    }
}
