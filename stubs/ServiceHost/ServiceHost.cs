// Stand-in for the Windows service control manager, which Mono doesn't have:
//   mono ServiceHost.exe CODE path/VelvaTor.exe
// runs the service's own Main in an AppDomain based in the service's folder with its .exe.config,
// so that Environment.GetCommandLineArgs()[1] is the customer code, as when Windows starts
// "VelvaTor.exe CODE". Mono's ServiceBase.Run hands the services to the RunService hook set here,
// which calls OnStart, waits for SIGINT or SIGTERM and calls OnStop.
using System;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using Mono.Unix;
using Mono.Unix.Native;

public static class ServiceHost
{
    static void Main(string[] args)
    {
        string exe = Path.GetFullPath(args[1]);
        AppDomainSetup setup = new AppDomainSetup();
        setup.ApplicationBase = Path.GetDirectoryName(exe);
        setup.ConfigurationFile = exe + ".config";
        AppDomain domain = AppDomain.CreateDomain("service", null, setup);
        domain.DoCallBack(SetHook);
        domain.ExecuteAssembly(exe);
        Environment.Exit(0);
    }

    static void SetHook()
    {
        FieldInfo hook = typeof(ServiceBase).GetField("RunService", BindingFlags.NonPublic | BindingFlags.Static);
        hook.SetValue(null, Delegate.CreateDelegate(hook.FieldType, typeof(ServiceHost).GetMethod("RunServices", BindingFlags.NonPublic | BindingFlags.Static)));
    }

    static void RunServices(ServiceBase[] services)
    {
        BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance;
        UnixSignal[] signals = { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM) };
        foreach (ServiceBase service in services)
            typeof(ServiceBase).GetMethod("OnStart", flags).Invoke(service, new object[] { new string[0] });
        Console.WriteLine("Service started; Ctrl-C or SIGTERM stops it.");
        // A signal that came while OnStart ran is counted (IsSet) but may not wake WaitAny.
        while (!Array.Exists(signals, s => s.IsSet))
            UnixSignal.WaitAny(signals, 1000);
        foreach (ServiceBase service in services)
            typeof(ServiceBase).GetMethod("OnStop", flags).Invoke(service, null);
        Console.WriteLine("Service stopped.");
    }
}
