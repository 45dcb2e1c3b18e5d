/*
 * Starts a SyncManager from the console, stops it after a key press, and configures log4net from
 * the config file beside the executable. Key prompts are skipped only when silent mode is on and
 * the configured trigger is Once. If Start returns false under a Once trigger, the run is reported
 * as done rather than failed.
 */
using System;
using System.IO;

using econnect.sync;

namespace econnect.sync.console
{
    class Program
    {
        static SyncManager manager;

        static bool IsSilent { get; set; }
        
        static bool IsTriggerOnce
        {
            get
            {
                // This is false until config data exists, so a missing config keeps the prompts.
                if (manager == null || manager.Config?.Data == null) return false;
                return manager.Config.Data.Trigger.Type == SyncConfigTriggerType.Once;
            }
        }

        static void Main(string[] args)
        {
            // Any argument equal to silent, -silent or /silent in any letter case turns on silent
            // mode.
            foreach (var param in args)
                if (param.ToLower() == "-silent" || param.ToLower() == "silent" || param.ToLower() == "/silent")
                    IsSilent = true;

            // log4net is configured before SyncManager logs anything.
            log4net.Config.XmlConfigurator.Configure(new FileInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log4net.config")));

            manager = new SyncManager();

            if (manager.Start())
            {
                // The key wait keeps the manager running until the user presses a key. In silent
                // Once mode, Stop follows Start at once.
                if (!IsSilent || !IsTriggerOnce)
                {
                    Console.WriteLine("Synchronizer started successfully. Press a key to stop it...");
                    Console.ReadKey();
                }

                manager.Stop();

                if (!IsSilent || !IsTriggerOnce)
                {
                    Console.WriteLine("Synchronizer stopped. Press a key to finish...");
                    Console.ReadKey();
                }
            }
            else
            {
                if (IsTriggerOnce)
                {
                    if (!IsSilent)
                        Console.WriteLine("Done.");
                    return;
                }

                if (!IsSilent)
                {
                    Console.WriteLine("Couldn't start the synchronizer, check the error messages. Press a key to finish...");
                    Console.ReadKey();
                }
            }
        }
    }
}
