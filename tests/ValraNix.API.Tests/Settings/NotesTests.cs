using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Microsoft.AspNetCore.SignalR.Client;
using MongoDB.Bson;
using MongoDB.Driver;
using Newtonsoft.Json.Linq;
using ValraNix.API.Entities;
using ValraNix.API.Services.security;
using Xunit;

namespace ValraNix.API.Tests.Settings
{
    public class NotesTests
    {
        // An operator of a new group and a token for it, as a login makes one (LoginId = e-mail).
        internal static string NewOperator(out Operator op, string groupId = null)
        {
            TestHost.Start();
            op = new Operator { Id = ObjectId.GenerateNewId().ToString(), TenantId = "t1", GroupId = groupId ?? ObjectId.GenerateNewId().ToString(),
                email = ObjectId.GenerateNewId() + "@example.com", firstName = "Ann", lastName = "Lee" };
            TestHost.Db.Operators.InsertOne(op);
            return TokenService.GenerateToken(new Token { LoginId = op.email, UserName = op.email, TenantId = op.TenantId });
        }

        /// <summary>
        /// A null json sends the request with no content at all.
        /// </summary>
        internal static HttpResponseMessage Send(HttpMethod method, string path, string token, string json = null)
        {
            var request = TestHost.Request(method, path, token);
            if (json != null)
            {
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            }
            return TestHost.Client.Send(request);
        }

        /// <summary>
        /// Operator, owner and group all come from op, so the note is always the caller's own. The
        /// test fails here unless the post answers 200, and the returned value is the new note's
        /// Id.
        /// </summary>
        private static string Post(string token, Operator op, string content, bool isPublic, string noteType = null)
        {
            var note = new JObject { ["Content"] = content, ["OperatorId"] = op.Id, ["NoteOwnerId"] = op.Id, ["GroupId"] = op.GroupId,
                ["IsPublic"] = isPublic, ["NoteType"] = noteType, ["Number"] = "100" };
            var response = Send(HttpMethod.Post, "api/notes", token, note.ToString());
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return (string)JObject.Parse(response.Content.ReadAsStringAsync().Result)["Id"];
        }

        private static JArray List(string path, string token)
        {
            return JArray.Parse(Send(HttpMethod.Get, path, token).Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void GroupClientsReceiveEachNoteChange()
        {
            string token = NewOperator(out Operator op);
            var received = new BlockingCollection<string>();
            // The hub takes the token from the query string, escaped so characters that are not
            // URL-safe pass unchanged.
            var connection = new HubConnectionBuilder().WithUrl("http://127.0.0.1:5005/sharenote?access_token=" + System.Uri.EscapeDataString(token)).Build();
            // Handlers are attached before StartAsync so no message sent after joining is missed.
            foreach (string name in new[] { "PostNote", "PutNote", "DeleteNote", "PostNotes", "DeleteNotesList" })
            {
                connection.On<string>(name, m => received.Add(name + " " + m));
            }
            connection.StartAsync().Wait();
            connection.InvokeAsync("JoinGroup", op.GroupId).Wait();
            // another group's notes are not for this operator
            Assert.ThrowsAny<System.Exception>(() => connection.InvokeAsync("JoinGroup", ObjectId.GenerateNewId().ToString()).Wait());
            // Single-note messages carry "operatorId/groupId/noteId".
            string prefix = op.Id + "/" + op.GroupId + "/";

            string id = Post(token, op, "call back", true);
            // Waits up to 5 s; each step takes exactly one message, so an extra message would show
            // up as a mismatch in the next step.
            Assert.True(received.TryTake(out string message, 5000));
            Assert.Equal("PostNote " + prefix + id, message);

            var update = new JObject { ["Id"] = id, ["Content"] = "done", ["OperatorId"] = op.Id, ["GroupId"] = op.GroupId, ["IsPublic"] = true };
            Assert.Equal("true", Send(HttpMethod.Put, "api/notes/" + id, token, update.ToString()).Content.ReadAsStringAsync().Result);
            Assert.True(received.TryTake(out message, 5000));
            Assert.Equal("PutNote " + prefix + id, message);

            // The delete answers the number of notes removed, as text.
            Assert.Equal("1", Send(HttpMethod.Delete, "api/notes/" + prefix + id, token).Content.ReadAsStringAsync().Result);
            Assert.True(received.TryTake(out message, 5000));
            Assert.Equal("DeleteNote " + prefix + id, message);

            string list = new JArray(new JObject { ["Content"] = "a", ["NoteOwnerId"] = op.Id, ["GroupId"] = op.GroupId }).ToString();
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Post, "api/notes/list/" + op.GroupId, token, list).StatusCode);
            Assert.True(received.TryTake(out message, 5000));
            // The list message carries the event name as its payload, hence "PostNotes PostNotes".
            Assert.Equal("PostNotes PostNotes", message);

            // The group is new and its first note is already deleted, so this finds only the note
            // from the list post.
            string ids = new JArray(TestHost.Db.Notes.Find(n => n.GroupId == op.GroupId).ToList().Select(n => n.Id)).ToString();
            Assert.Equal("1", Send(HttpMethod.Delete, "api/notes/deletenotes?OperatorId=" + op.Id + "&groupId=" + op.GroupId, token, ids).Content.ReadAsStringAsync().Result);
            Assert.True(received.TryTake(out message, 5000));
            // The bulk-delete message carries only the operator id.
            Assert.Equal("DeleteNotesList " + op.Id, message);
            connection.StopAsync().Wait();
        }

        [Fact]
        public void PublicNotesAreSharedInTheGroupAndPrivateNotesOnlyWithTheirOwner()
        {
            string ownerToken = NewOperator(out Operator owner);
            string mateToken = NewOperator(out Operator mate, owner.GroupId);
            string shared = Post(ownerToken, owner, "shared", true, "call");
            string own = Post(ownerToken, owner, "own", false, "call");
            Post(NewOperator(out Operator stranger), stranger, "other group", true, "call");

            JArray ownerNotes = List("api/notes/" + owner.Id + "/" + owner.GroupId, ownerToken);
            // The server's order is not relied on: ordering by (i == shared) puts false first, so
            // own always comes before shared.
            Assert.Equal(new[] { own, shared }, ownerNotes.Select(n => (string)n["Id"]).OrderBy(i => i == shared));
            Assert.Equal(new[] { shared }, List("api/notes/" + mate.Id + "/" + mate.GroupId, mateToken).Select(n => (string)n["Id"]));
            // Even within the same group, the mate asking with the owner's path is refused with
            // 400.
            Assert.Equal(HttpStatusCode.BadRequest, Send(HttpMethod.Get, "api/notes/" + owner.Id + "/" + owner.GroupId, mateToken).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, Send(HttpMethod.Get, "api/notes/getnote/" + owner.Id + "/" + owner.GroupId + "/" + own, mateToken).StatusCode);
            Assert.Equal(new[] { shared }, List("api/notes/call", mateToken).Select(n => (string)n["Id"]));
            // The offset is sent as the string "100"; the owner gets both of their "call" notes,
            // private included, but not the stranger's.
            Assert.Equal(2, JArray.Parse(Send(HttpMethod.Post, "api/notes/call", ownerToken, "{\"offset\":\"100\"}").Content.ReadAsStringAsync().Result).Count);
            // own is private and belongs to the owner, so asking for it under the mate's path
            // gives 204.
            Assert.Equal(HttpStatusCode.NoContent, Send(HttpMethod.Get, "api/notes/" + mate.Id + "/" + mate.GroupId + "/" + own, mateToken).StatusCode);
            Assert.Equal("shared", (string)JObject.Parse(Send(HttpMethod.Get, "api/notes/getnote/" + mate.Id + "/" + mate.GroupId + "/" + shared, mateToken)
                .Content.ReadAsStringAsync().Result)["Content"]);
        }

        [Fact]
        public void OnlyTheOwnerDeletesANote()
        {
            string ownerToken = NewOperator(out Operator owner);
            string mateToken = NewOperator(out Operator mate, owner.GroupId);
            string first = Post(ownerToken, owner, "first", true);
            string second = Post(ownerToken, owner, "second", true);
            string third = Post(ownerToken, owner, "third", false);

            // A path operator that differs from the token's, and below a token that differs from
            // the path, both give "0" and delete nothing.
            Assert.Equal("0", Send(HttpMethod.Delete, "api/notes/deletenote/" + mate.Id + "/" + owner.GroupId + "/" + first, ownerToken).Content.ReadAsStringAsync().Result);
            Assert.Equal("0", Send(HttpMethod.Delete, "api/notes/deletenote/" + owner.Id + "/" + owner.GroupId + "/" + first, mateToken).Content.ReadAsStringAsync().Result);
            Assert.Equal("1", Send(HttpMethod.Delete, "api/notes/deletenote/" + owner.Id + "/" + owner.GroupId + "/" + first, ownerToken).Content.ReadAsStringAsync().Result);
            Assert.Equal("0", Send(HttpMethod.Delete, "api/notes/" + owner.Id + "/" + owner.GroupId + "/" + second, mateToken).Content.ReadAsStringAsync().Result);
            // The last id is not one of this group's notes, so the owner's bulk delete below
            // counts 2, not 3.
            string ids = new JArray(second, third, "6b1ad4749819ed6349e253d9").ToString();
            Assert.Equal("0", Send(HttpMethod.Delete, "api/notes/deletenotes?OperatorId=" + mate.Id + "&groupId=" + owner.GroupId, ownerToken, ids).Content.ReadAsStringAsync().Result);
            Assert.Equal("0", Send(HttpMethod.Delete, "api/notes/deletenotes?OperatorId=" + owner.Id + "&groupId=" + owner.GroupId, mateToken, ids).Content.ReadAsStringAsync().Result);
            Assert.Equal("2", Send(HttpMethod.Delete, "api/notes/deletenotes?OperatorId=" + owner.Id + "&groupId=" + owner.GroupId, ownerToken, ids).Content.ReadAsStringAsync().Result);
            // third was private, and its owner's bulk delete still removed it.
            Assert.Equal(0, TestHost.Db.Notes.CountDocuments(n => n.GroupId == owner.GroupId));
        }
    }
}
