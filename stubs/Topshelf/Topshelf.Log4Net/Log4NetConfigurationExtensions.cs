// Stands in for Topshelf.Log4Net: UseLog4Net configures log4net from a file beside the program.
using System;
using System.IO;
using log4net.Config;

namespace Topshelf.Log4Net
{
    public static class Log4NetConfigurationExtensions
    {
        /// <summary>
        /// A relative path is taken from the program's folder; watchFile reloads the file when it changes.
        /// </summary>
        public static void UseLog4Net(this HostConfigurator configurator, string configFileName, bool watchFile)
        {
            var file = new FileInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, configFileName));
            if (watchFile)
            {
                XmlConfigurator.ConfigureAndWatch(file);
            }
            else
            {
                XmlConfigurator.Configure(file);
            }
        }
    }
}
