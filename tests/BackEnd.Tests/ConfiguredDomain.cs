using System;
using System.IO;
using System.Linq;
using System.Security;

namespace BackEnd.Tests
{
    /// <summary>
    /// An AppDomain of its own whose configuration file holds the given appSettings:
    /// AbstractDBManager keeps the settings it read in statics.
    /// </summary>
    internal sealed class ConfiguredDomain : IDisposable
    {
        /// <summary>
        /// Mono's AppDomain calls race when test classes make them at once.
        /// </summary>
        private static readonly object objDomainLock = new object();
        private readonly AppDomain domain;

        public ConfiguredDomain(params string[] keysAndValues)
        {
            string strConfig = Path.GetTempFileName();
            File.WriteAllText(strConfig, "<configuration><appSettings>" +
                string.Concat(Enumerable.Range(0, keysAndValues.Length / 2).Select(i =>
                    "<add key=\"" + keysAndValues[2 * i] + "\" value=\"" + SecurityElement.Escape(keysAndValues[2 * i + 1]) + "\" />")) +
                "</appSettings></configuration>");
            lock (objDomainLock)
                domain = AppDomain.CreateDomain("Configured" + Guid.NewGuid(), null, new AppDomainSetup
            {
                ApplicationBase = AppDomain.CurrentDomain.BaseDirectory,
                ConfigurationFile = strConfig,
            });
        }

        /// <summary>
        /// Creates a T inside the domain and returns a proxy to it.
        /// </summary>
        public T Create<T>() where T : MarshalByRefObject
        {
            lock (objDomainLock)
                return (T)domain.CreateInstanceAndUnwrap(typeof(T).Assembly.FullName, typeof(T).FullName);
        }

        public void Dispose()
        {
            lock (objDomainLock)
                AppDomain.Unload(domain);
        }
    }
}
