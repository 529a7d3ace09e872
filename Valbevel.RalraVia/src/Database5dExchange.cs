using System;
using Valbevel.Common5d.Infrastructure.Database5d;
using Valbevel.Common5d.Infrastructure.Utils;

namespace Valbevel.RalraVia
{
    /// <summary>
    /// Opens the 5D database named in the plug-in's settings, with the stored password decrypted for
    /// this user on this machine.
    /// </summary>
    public static class Database5dExchange
    {
        public static Database5dContext Open(Settings settings)
        {
            var connectionString = settings.Db5dConnectionString ?? string.Empty;
            if (!string.IsNullOrEmpty(settings.Db5dPwd))
            {
                connectionString += (connectionString.EndsWith(";") ? string.Empty : ";") + "password="
                    + StringEncryptor.Decrypt(settings.Db5dPwd, Environment.MachineName + " # " + Environment.UserName);
            }

            return new Database5dContext(connectionString, settings.Db5dType, Constants.ContextKey);
        }
    }
}
