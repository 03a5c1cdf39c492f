// Stand-in for the Service Control Manager's power events, which mono-service does not deliver.
// Usage: mono PowerEvents.exe <service assembly>
// Starts the service as mono-service does, so that the service's own Main runs, and calls OnStart;
// when OnStart throws, it prints the error and ends.
// Then each line of standard input that names a PowerBroadcastStatus is delivered through
// OnPowerEvent and its answer printed; "stop", or the end of input, calls OnStop and ends.
using System;
using System.Reflection;
using System.ServiceProcess;

namespace PowerEvents
{
    class Program
    {
        static void Main(string[] args)
        {
            FieldInfo runService = typeof(ServiceBase).GetField("RunService",
                BindingFlags.NonPublic | BindingFlags.Static);
            runService.SetValue(null, Delegate.CreateDelegate(runService.FieldType,
                typeof(Program).GetMethod("Run", BindingFlags.NonPublic | BindingFlags.Static)));
            AppDomain.CurrentDomain.ExecuteAssembly(args[0]);
        }

        static void Run(ServiceBase[] services)
        {
            ServiceBase service = services[0];
            try
            {
                Call(service, "OnStart", new object[] { new string[0] });
            }
            catch (TargetInvocationException e)
            {
                // A failed start ends the service without OnStop, as with mono-service.
                Console.WriteLine("OnStart failed: " + e.InnerException.Message);
                Environment.ExitCode = 1;
                return;
            }
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "stop")
            {
                PowerBroadcastStatus powerStatus;
                if (Enum.TryParse(line.Trim(), out powerStatus))
                {
                    Console.WriteLine("OnPowerEvent(" + powerStatus + "): " +
                        Call(service, "OnPowerEvent", new object[] { powerStatus }));
                }
                else
                {
                    Console.WriteLine("Not a PowerBroadcastStatus: " + line);
                }
            }
            Call(service, "OnStop", new object[0]);
        }

        static object Call(ServiceBase service, string method, object[] args)
        {
            return typeof(ServiceBase).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(service, args);
        }
    }
}
