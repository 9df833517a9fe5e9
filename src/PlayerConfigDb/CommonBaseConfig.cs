/*
 * Holds plain settable connection settings (a box identifier, a server, HTTPS and SSL-error flags,
 * and a proxy with its user and password) and has no logic of its own.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;

namespace Peltara.Extensions.Configuration.PlayerConfigDb
{
    public class CommonBaseConfig
    {
        public string BoxId { get; set; }

        public string Server { get; set; }

        public bool Https { get; set; }

        public bool IgnoreSslErrors { get; set; }

        public string Proxy { get; set; }

        public string ProxyUser { get; set; }

        public string ProxyPass { get; set; }
    }
}
