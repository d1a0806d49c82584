using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Sage.PL.Reports
{
    public class DigitalSignatureSettings
    {
        /// <summary>
        /// Konfiguracja podpisu dla serwera i bazy z ustawienia DigitalSignatureConfiguration (lista konfiguracji w JSON); bez niej raporty nie są podpisywane.
        /// </summary>
        public DigitalSignatureConfiguration Get(string serverName, string dbName)
        {
            List<DigitalSignatureConfiguration> configurations = JsonConvert.DeserializeObject<List<DigitalSignatureConfiguration>>(Properties.Settings.Default.DigitalSignatureConfiguration ?? "");
            DigitalSignatureConfiguration configuration = configurations?.Find(x => string.Equals(x.ServerName, serverName, StringComparison.OrdinalIgnoreCase) && string.Equals(x.DBName, dbName, StringComparison.OrdinalIgnoreCase));
            return configuration ?? new DigitalSignatureConfiguration() { ServerName = serverName, DBName = dbName };
        }
    }
}
