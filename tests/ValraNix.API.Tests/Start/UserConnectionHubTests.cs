using System.Threading;
using Microsoft.AspNetCore.SignalR.Client;
using MongoDB.Bson;
using MongoDB.Driver;
using ValraNix.API.Entities;
using ValraNix.API.Models;
using ValraNix.API.Services.security;
using Xunit;

namespace ValraNix.API.Tests.Start
{
    public class UserConnectionHubTests
    {
        [Fact]
        public void ConnectionRecordsLoginAndDisconnectionLogout()
        {
            TestHost.Start();
            // A fresh email and tenant on each run make the counts below see only this test's
            // events.
            string email = "op" + ObjectId.GenerateNewId() + "@example.com";
            string tenantId = ObjectId.GenerateNewId().ToString();
            string operatorId = OperatorModel.GetInstance().AddOperator(new Operator { Email = email, userId = email }, tenantId).Id;
            string token = TokenService.GenerateToken(new Token { LoginId = email, UserName = email, TenantId = tenantId });
            // The hub takes the token as access_token in the query string. It is escaped so that
            // it arrives unchanged.
            var connection = new HubConnectionBuilder()
                .WithUrl("http://127.0.0.1:5005/acohub?access_token=" + System.Uri.EscapeDataString(token))
                .Build();

            connection.StartAsync().Wait();
            WaitForEvent(operatorId, EventName.LOGIN);
            connection.StopAsync().Wait();
            WaitForEvent(operatorId, EventName.LOGOUT);

            Assert.Equal(1, TestHost.Db.ConsoleEvent.CountDocuments(e => e.OperatorId == operatorId && e.TenantId == tenantId && e.EventName == "LOGIN"));
            Assert.Equal(1, TestHost.Db.ConsoleEvent.CountDocuments(e => e.OperatorId == operatorId && e.EventName == "LOGOUT"));
        }

        /// <summary>
        /// Polls up to 300 times at 100 ms, which is about 30 s. On timeout it returns without
        /// failing and leaves the asserts to fail.
        /// </summary>
        private static void WaitForEvent(string operatorId, EventName name)
        {
            for (int i = 0; i < 300 && TestHost.Db.ConsoleEvent.CountDocuments(e => e.OperatorId == operatorId && e.EventName == name.ToString()) == 0; i++)
            {
                Thread.Sleep(100);
            }
        }
    }
}
