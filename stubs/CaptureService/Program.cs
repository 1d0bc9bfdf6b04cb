// Console of the capture service stand-in: it plays the application side (open/close the device
// manager or a device, get/set properties) against the BleLib client connected to CaptureServiceHost.
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace CaptureService
{
    public static class Program
    {
        public static async Task Main()
        {
            using var host = new CaptureServiceHost();
            host.Output += Console.WriteLine;
            host.Start();
            Console.WriteLine("commands: open <guid> [appId] | close <guid> [appId] | get <handle> <id> [appId [type value]] | set <handle> <id> <type> <value> [appId] | list | restart | quit");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                string Arg(int i, string otherwise = CaptureServiceHost.DefaultAppId) => i < a.Length ? a[i] : otherwise;
                try
                {
                    switch (a.FirstOrDefault())
                    {
                        case null:
                            break;
                        case "open":
                            await host.OpenAsync(a[1], Arg(2));
                            break;
                        case "close":
                            await host.CloseAsync(a[1], Arg(2));
                            break;
                        case "get":
                            int getType = int.Parse(Arg(4, "0"));
                            await host.GetAsync(long.Parse(a[1]), int.Parse(a[2]), Arg(3), getType, CaptureServiceHost.ParseValue(getType, Arg(5, "")));
                            break;
                        case "set":
                            int type = int.Parse(a[3]);
                            await host.SetAsync(long.Parse(a[1]), int.Parse(a[2]), type, CaptureServiceHost.ParseValue(type, Arg(4, "")), Arg(5));
                            break;
                        case "list":
                            foreach (var h in host.Handles)
                            {
                                Console.WriteLine($"{h.Key} {h.Value.ToString(Formatting.None)}");
                            }
                            break;
                        case "restart":
                            host.Stop();
                            host.Start();
                            break;
                        case "quit":
                            return;
                        default:
                            Console.WriteLine($"unknown command {a[0]}");
                            break;
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine($"error: {e.Message}");
                }
            }
            // Input closed (started from a script): keep serving until the process is stopped.
            await Task.Delay(Timeout.Infinite);
        }
    }
}
