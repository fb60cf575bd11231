using Tmds.DBus.Protocol;

namespace SelveLix.Platform
{
    /// <summary>
    /// Owns the app's bus name while this process runs; later launches call Command on it with their
    /// command instead of opening a second window.
    /// </summary>
    public sealed class SingleInstance : IPathMethodHandler
    {
        const string Name = "com.belsarel.SelveLix";
        const string ObjectPath = "/com/belsarel/SelveLix";
        const string Member = "Command";
        readonly Action<string> _onCommand;

        SingleInstance(Action<string> onCommand) => _onCommand = onCommand;

        /// Null when another process owns the name. onCommand runs on the bus's thread.
        public static async Task<SingleInstance?> TryClaimAsync(Action<string> onCommand)
        {
            var connection = await Bus.ConnectAsync();
            var instance = new SingleInstance(onCommand);
            // The handler is in place before the name is owned, so no early call is lost.
            connection.AddMethodHandler(instance);
            if (await connection.TryRequestNameAsync(Name, RequestNameOptions.None)) return instance;
            connection.RemoveMethodHandler(ObjectPath);
            return null;
        }

        /// Hands a command to the process that owns the name.
        public static async Task SendAsync(string command)
        {
            var connection = await Bus.ConnectAsync();
            await connection.CallMethodAsync(Message());

            MessageBuffer Message()
            {
                using var writer = connection.GetMessageWriter();
                writer.WriteMethodCallHeader(Name, ObjectPath, Name, Member, "s", MessageFlags.None);
                writer.WriteString(command);
                return writer.CreateMessage();
            }
        }

        public string Path => ObjectPath;
        public bool HandlesChildPaths => false;

        public ValueTask HandleMethodAsync(MethodContext context)
        {
            var request = context.Request;
            if (request.InterfaceAsString == Name && request.MemberAsString == Member && request.SignatureAsString == "s")
            {
                _onCommand(request.GetBodyReader().ReadString());
                using var writer = context.CreateReplyWriter(null);
                context.Reply(writer.CreateMessage());
            }
            else context.ReplyUnknownMethodError();
            return default;
        }
    }
}
