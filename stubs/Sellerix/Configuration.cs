/*
 * Stand-in for the maker's SignalR wrapper library (Sellerix.SignalR.Configuration), which no
 * registry serves: the configuration of the endpoints to connect to, and its settable form.
 */
using Sellerix.SignalR.Configuration.Editor;

namespace Sellerix.SignalR.Configuration
{
    public interface IConfiguration
    {
        SignalRConfigurionDetails[] Connections { get; }
    }
}

namespace Sellerix.SignalR.Configuration.Editor
{
    public class SignalRConfigurionDetails
    {
        public string Url { get; set; }

        public string HubName { get; set; }

        public string EventName { get; set; }
    }

    public class SignalRConfiguration : IConfiguration
    {
        public SignalRConfigurionDetails[] Connections { get; set; }
    }
}
