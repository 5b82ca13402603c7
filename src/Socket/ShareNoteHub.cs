using System.Reflection;
using System.Threading.Tasks;
using log4net;
using Microsoft.AspNetCore.SignalR;
using ValraNix.API.Entities;
using ValraNix.API.Models;
using ValraNix.API.Services.security;

namespace ValraNix.API.Socket
{
    // Hub at /sharenote: NotesController sends each note change to the clients of the note's group.
    // A connection carries the operator's token as /acohub takes it; it joins only its operator's group.
    public class ShareNoteHub : Hub
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public async Task JoinGroup(string groupId)
        {
            // A token that fails to load throws before the group check, so that connection joins
            // no group. The operator is looked up by the token's LoginId.
            Operator requestOperator = OperatorModel.GetInstance().GetOperatorByEmail(TokenService.LoadFromToken(UserConnectionHub.TokenValue(Context)).LoginId);
            // An unknown operator is refused, and so is another group's id. Naming a group id is
            // not enough to receive that group's notes.
            if (requestOperator == null || requestOperator.GroupId != groupId)
            {
                throw new HubException("Not an operator of group " + groupId);
            }
            log.Debug("Connection " + Context.ConnectionId + " joins the notes of group " + groupId);
            await Groups.AddToGroupAsync(Context.ConnectionId, groupId);
        }
    }
}
