/*
 * Stand-in for the Windows automation host that loads the patent fee monitor plug-in. The real
 * host is a closed Windows program and is not rebuilt; this console program does only what the
 * plug-in asks of it, so that the plug-in can be started and each of its modes reached:
 * - it builds the nine-slot bridge that PatentRuntime.PackageApi.Execute reads (src/StepRuntime.cs),
 *   calls Execute on an STA thread with a WPF dispatcher running and prints the returned text;
 * - it offers the two members the plug-in finds by reflection: RunSpAsync on an interface of the
 *   native context, and GetActionDataDirectory in a public static class under Quicker.Public;
 * - it answers the sub-programs the plug-in runs: the cloud backup keys are kept as files in a
 *   local folder, the browser sub-programs answer as a host with no
 *   browser extension connected ("browser_disconnected"), and the like sub-program is unsupported.
 *
 * Usage: QuickerHost [--data <folder>] [--trigger <name>] [--action-id <guid>] [mode]
 *   mode becomes quicker_in_param: --selfcheck, --authcheck, --feecheck, --scan, --smart-auto,
 *   --smart-startup, --smart-interval, or nothing for the ledger window. --trigger AutoRun is the
 *   host's automatic trigger. --data is the action's data folder (default: ActionData beside the
 *   program); the cloud store is the CloudStore folder beside the program.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using PatentRuntime;

namespace QuickerHost
{
    /// <summary>The plug-in searches the native context's interfaces for RunSpAsync.</summary>
    public interface IActionContext
    {
        Task<IDictionary<string, object>> RunSpAsync(string name, IDictionary<string, object> args);
    }

    /// <summary>Handed in as NativeContext (slot 0).</summary>
    public sealed class ActionContext : IActionContext
    {
        public string DataDirectory;
        public Func<string, IDictionary<string, object>, IDictionary<string, object>> RunSp;

        public Task<IDictionary<string, object>> RunSpAsync(string name, IDictionary<string, object> args)
        {
            return Task.Run(() => RunSp(name, args));
        }
    }

    public static class Program
    {
        const string DefaultActionId = "86d0ff37-c336-42c1-a656-109fa3f6e656";
        // What the host's browser bridge reports while no browser extension is connected.
        const string Disconnected = "{\"state\":\"browser_disconnected\",\"connectionOk\":false,\"requestSent\":false}";
        static string cloudDirectory;

        [STAThread]
        public static int Main(string[] args)
        {
            Console.OutputEncoding = Encoding.UTF8;
            string mode = "", trigger = "", actionId = DefaultActionId;
            string data = Path.Combine(AppContext.BaseDirectory, "ActionData");
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--data" && i + 1 < args.Length) data = Path.GetFullPath(args[++i]);
                else if (args[i] == "--trigger" && i + 1 < args.Length) trigger = args[++i];
                else if (args[i] == "--action-id" && i + 1 < args.Length) actionId = args[++i];
                else mode = mode.Length == 0 ? args[i] : mode + " " + args[i];
            }
            cloudDirectory = Path.Combine(AppContext.BaseDirectory, "CloudStore");
            var variables = new Dictionary<string, object> { { "quicker_in_param", mode }, { "hostTrigger", trigger } };
            var cache = new Dictionary<string, (object Value, DateTime Until)>();
            Func<string, IDictionary<string, object>, IDictionary<string, object>> runSp = RunSp;
            object[] bridge =
            {
                new ActionContext { DataDirectory = data, RunSp = runSp },
                actionId,
                trigger,
                new Func<string, object>(key => { lock (variables) return variables.TryGetValue(key, out object value) ? value : null; }),
                new Action<string, object>((key, value) => { lock (variables) variables[key] = value; }),
                runSp,
                // Cache entries expire after the given seconds; zero or less keeps them for the run.
                new Action<string, object, int>((key, value, seconds) => { lock (cache) cache[key] = (value, seconds > 0 ? DateTime.UtcNow.AddSeconds(seconds) : DateTime.MaxValue); }),
                new Func<string, object>(key => { lock (cache) return cache.Remove(key, out var entry) && entry.Until > DateTime.UtcNow ? entry.Value : null; }),
                new Func<string, object, object>((key, fallback) => { lock (cache) return cache.TryGetValue(key, out var entry) && entry.Until > DateTime.UtcNow ? entry.Value : fallback; })
            };

            Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
            SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext(dispatcher));
            Task<string> run;
            try
            {
                run = PackageApi.Execute(bridge);
                // The window and the automatic run continue on this dispatcher until their task ends.
                if (!run.IsCompleted)
                {
                    run.ContinueWith(_ => dispatcher.BeginInvokeShutdown(DispatcherPriority.Background), TaskScheduler.Default);
                    Dispatcher.Run();
                }
                Console.WriteLine(run.GetAwaiter().GetResult());
                return 0;
            }
            catch (Exception error)
            {
                Console.Error.WriteLine(error.GetType().Name + ": " + error.Message);
                return 1;
            }
        }

        /// <summary>The sub-programs the plug-in calls by name.</summary>
        static IDictionary<string, object> RunSp(string name, IDictionary<string, object> args)
        {
            switch (name)
            {
                case "读取年费云备份":
                    return ReadCloud(Arg(args, "cloudKey"));
                case "写入年费云备份":
                    return WriteCloud(Arg(args, "cloudKey"), Arg(args, "cloudValue"));
                case "探测官网会话":
                case "探测官网费用会话":
                    return new Dictionary<string, object> { { "probe", Disconnected } };
                case "观察官网手动费用请求":
                case "官网浏览器操作(安全)":
                case "查询官网费用(浏览器会话)":
                    return new Dictionary<string, object> { { "response", "[" + Disconnected + "]" } };
                case "点赞本动作(动作内副本)":
                    return new Dictionary<string, object> { { "supported", false }, { "hidden", false }, { "rtn", "" } };
                default:
                    throw new InvalidOperationException("子程序不存在：" + name);
            }
        }

        static string Arg(IDictionary<string, object> args, string key)
        {
            return args != null && args.TryGetValue(key, out object value) ? Convert.ToString(value) ?? "" : "";
        }

        // One file per key; the name escapes every character a file name cannot hold.
        static string CloudPath(string key)
        {
            return Path.Combine(cloudDirectory, Uri.EscapeDataString(key));
        }

        static IDictionary<string, object> ReadCloud(string key)
        {
            string path = CloudPath(key);
            if (key.Length == 0 || !File.Exists(path))
                return new Dictionary<string, object> { { "isSuccess", false }, { "errCode", "NoSuchKey" } };
            return new Dictionary<string, object> { { "isSuccess", true }, { "cloudValue", File.ReadAllText(path, Encoding.UTF8) } };
        }

        /// <summary>The plug-in writes "*NULL*" to clear a key it no longer needs.</summary>
        static IDictionary<string, object> WriteCloud(string key, string value)
        {
            if (key.Length == 0) return new Dictionary<string, object> { { "isSuccess", false }, { "errCode", "InvalidKey" } };
            Directory.CreateDirectory(cloudDirectory);
            string path = CloudPath(key);
            if (value == "*NULL*") File.Delete(path);
            else
            {
                string temporary = path + ".tmp";
                File.WriteAllText(temporary, value, Encoding.UTF8);
                File.Move(temporary, path, true);
            }
            return new Dictionary<string, object> { { "isSuccess", true } };
        }
    }
}

namespace Quicker.Public.Host
{
    /// <summary>The plug-in looks for a public static GetActionDataDirectory under Quicker.Public.</summary>
    public static class ActionData
    {
        public static string GetActionDataDirectory(QuickerHost.ActionContext context)
        {
            return context.DataDirectory;
        }
    }
}
