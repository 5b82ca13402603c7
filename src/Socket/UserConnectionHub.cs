using System;
using System.Reflection;
using System.Threading.Tasks;
using log4net;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using ValraNix.API.Entities;
using ValraNix.API.Models;
using ValraNix.API.Services.security;

namespace ValraNix.API.Socket
{
    // Hub at /acohub for the console users' connections: records their LOGIN and LOGOUT events.
    public class UserConnectionHub : Hub
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private const string TOKEN_KEY = "token";

        public override async Task OnConnectedAsync()
        {
            HttpContext http = Context.GetHttpContext();
            try
            {
                Token token = TokenService.LoadFromToken(TokenValue(Context));
                // Kept on the connection so that OnDisconnectedAsync records the logout of the
                // same user without loading the token again. A connection that never stored it
                // records no logout either, so LOGIN and LOGOUT stay paired.
                Context.Items[TOKEN_KEY] = token;
                TenantLoggedUserAmount.Login(OperatorId(token), token.TenantId, token.LoginId, http.Connection.RemoteIpAddress?.ToString());
            }
            catch (Exception e)
            {
                // The connection is still accepted; a bad token only skips the LOGIN record.
                log.Error("Connection " + Context.ConnectionId + " without a valid token, no login recorded: " + e.Message);
            }
            await base.OnConnectedAsync();
        }

        public override async Task OnDisconnectedAsync(Exception exception)
        {
            if (Context.Items.TryGetValue(TOKEN_KEY, out object value))
            {
                Token token = (Token)value;
                TenantLoggedUserAmount.Loggedout(OperatorId(token), token.TenantId, token.LoginId,
                    Context.GetHttpContext()?.Connection.RemoteIpAddress?.ToString());
            }
            await base.OnDisconnectedAsync(exception);
        }

        // The connection's token: the Authorization header, else the access_token query value (/sharenote takes it too).
        internal static string TokenValue(HubCallerContext context)
        {
            HttpContext http = context.GetHttpContext();
            // A missing header converts to null, so the query value is tried next.
            string value = http?.Request.Headers["Authorization"];
            if (string.IsNullOrEmpty(value))
            {
                // Browser WebSocket connections cannot set headers, so SignalR clients send the
                // token as access_token instead.
                value = http?.Request.Query["access_token"];
            }
            return value;
        }

        // The token's LoginId is the user's e-mail; the events name the operator of that e-mail.
        private static string OperatorId(Token token)
        {
            // An e-mail without an operator falls back to the LoginId itself, so the event is
            // still recorded.
            return OperatorModel.GetInstance().GetOperatorByEmail(token.LoginId)?.Id ?? token.LoginId;
        }
    }
}
