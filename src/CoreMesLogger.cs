/*
 * Configures log4net from log4net.config on first use of the class, watching the file for changes,
 * then returns a logger for each requested type.
 */
using System;
using log4net;
using System.IO;
using log4net.Config;

[assembly: log4net.Config.XmlConfigurator(Watch = true)]

namespace Core.Mes.ServerFrameWork
{  
    public class CoreMesLogger
    {
        static CoreMesLogger()
        {
            XmlConfigurator.ConfigureAndWatch(new FileInfo("log4net.config"));
        }
        public static ILog log(Type name)
        {
            return LogManager.GetLogger(name);
        }
    }
}
