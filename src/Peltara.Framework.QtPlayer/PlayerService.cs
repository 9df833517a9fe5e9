/*
 * Static wrappers that query, start and stop the gfOverseer and gfPlayer services through
 * ServiceManager, waiting up to five seconds for each start or stop, and that set service startup
 * modes.
 */
using System;
using System.ServiceProcess;
using Peltara.Framework.ServiceBase;
namespace Peltara.Framework.QtPlayer
{
    public static class PlayerService
    {
        private const string OverseerServiceName = "gfOverseer";
        private const string PlayerServiceName = "gfPlayer";

        public static bool IsOverseerRunning => ServiceManager.IsServiceRunning(OverseerServiceName);

        public static bool IsPlayerRunning => ServiceManager.IsServiceRunning(PlayerServiceName);

        public static bool StartOverseer()
        {
            return ServiceManager.StartService(OverseerServiceName,TimeSpan.FromSeconds(5));
        }

        public static bool StartPlayer()
        {
            return ServiceManager.StartService(PlayerServiceName,TimeSpan.FromSeconds(5));
        }

        public static bool StopOverseer()
        {
            return ServiceManager.StopService(OverseerServiceName,TimeSpan.FromSeconds(5));
        }

        public static bool StopPlayer()
        {
            return ServiceManager.StopService(PlayerServiceName,TimeSpan.FromSeconds(5));
        }

        public static void SetStartupModeForAllServices(ServiceStartMode mode)
        {
            // Passes "gf" where SetStartupModeForService passes a single service name;
            // ServiceManager decides which services that string selects.
            ServiceManager.SetStartupModeForServices("gf", mode);
        }

        public static void SetStartupModeForService(string serviceName, ServiceStartMode mode)
        {
            ServiceManager.SetStartupModeForServices(serviceName, mode);
        }
    }
}
