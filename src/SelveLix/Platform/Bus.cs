using Tmds.DBus.Protocol;

namespace SelveLix.Platform
{
    /// <summary>The D-Bus session bus, one connection for the process.</summary>
    public static class Bus
    {
        static Task<DBusConnection>? s_connection;

        /// Connects on the first call; a failed connection is tried again on the next call.
        public static Task<DBusConnection> ConnectAsync()
        {
            var connection = s_connection;
            if (connection is null || connection.IsFaulted || connection.IsCanceled)
                s_connection = connection = Connect();
            return connection;
        }

        static async Task<DBusConnection> Connect()
        {
            var address = DBusAddress.Session ?? throw new InvalidOperationException("DBUS_SESSION_BUS_ADDRESS is not set");
            var connection = new DBusConnection(address);
            try { await connection.ConnectAsync(); }
            catch { connection.Dispose(); throw; }
            return connection;
        }
    }
}
