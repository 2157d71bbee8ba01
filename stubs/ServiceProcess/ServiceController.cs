// Stand-in for the Windows service manager, which these machines lack (Mono's own
// ServiceController.GetServices() throws NotImplementedException). Only what ConfigFileParser
// calls is here. It lists the services of this machine's own service manager: one for each
// systemd unit file NAME.service, with ServiceName = NAME.
using System;
using System.Collections.Generic;
using System.IO;

namespace System.ServiceProcess
{
    public class ServiceController
    {
        private static readonly String[] arrUnitDirectories = { "/etc/systemd/system", "/lib/systemd/system" };

        private ServiceController(String strServiceName)
        {
            ServiceName = strServiceName;
        }

        public String ServiceName { get; private set; }

        public static ServiceController[] GetServices()
        {
            var res = new List<ServiceController>();

            foreach (String strDirectory in arrUnitDirectories)
            {
                if (Directory.Exists(strDirectory))
                {
                    foreach (String strFile in Directory.GetFiles(strDirectory, "*.service"))
                    {
                        res.Add(new ServiceController(Path.GetFileNameWithoutExtension(strFile)));
                    }
                }
            }

            return res.ToArray();
        }
    }
}
