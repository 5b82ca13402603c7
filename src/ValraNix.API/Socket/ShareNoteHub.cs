using System.Reflection;
using System.Threading.Tasks;
using log4net;
using Microsoft.AspNetCore.SignalR;

namespace ValraNix.API.Socket
{
    // Hub at /sharenote: NotesController sends each note change to the clients of the note's group.
    public class ShareNoteHub : Hub
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public async Task JoinGroup(string groupId)
        {
            log.Debug("Connection " + Context.ConnectionId + " joins the notes of group " + groupId);
            await Groups.AddToGroupAsync(Context.ConnectionId, groupId);
        }
    }
}
