using Microsoft.AspNetCore.SignalR;

namespace CompetitionResults.Data
{
    /// <summary>
    /// The result pages listen here for "CompetitionChanged", which ResultService sends after the
    /// scores change.
    /// </summary>
    public class NotificationHub : Hub
    {
    }
}
