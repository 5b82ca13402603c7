using log4net;
using MongoDB.Bson;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using ValraNix.API.Entities;

namespace ValraNix.API.Services
{
    /// <summary>
    /// High-availability state of this node, read from the status of the MongoDB replica set the program's
    /// database belongs to (replSetGetStatus). A server that is not a replica-set member (or a set of one
    /// member) means: no HA, this node does the work.
    /// </summary>
    public class HighAvailabilityService
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const int STATE_PRIMARY = 1;

        /// <summary>True when the database is a replica set of more than one member.</summary>
        public static bool IsPartOfHa()
        {
            BsonArray members = GetMembers();
            return members != null && members.Count > 1;
        }

        /// <summary>True when the replica-set member running on this machine is the PRIMARY.</summary>
        public static bool IsMaster()
        {
            BsonArray members = GetMembers();
            if (members == null)
            {
                return false;
            }
            BsonDocument local = members.OfType<BsonDocument>().FirstOrDefault(IsOnThisMachine);
            return local != null && StateOf(local) == STATE_PRIMARY;
        }

        /// <summary>
        /// For a node with no replica-set member of its own (the program reaches its database through a load
        /// balancer or a separate container): true when the member its connection reaches (the one the
        /// status marks as "self") is the PRIMARY. False on a node that has its own member (IsMaster decides there).
        /// </summary>
        public static bool IsPrimaryOnLoadBalancer()
        {
            BsonArray members = GetMembers();
            if (members == null)
            {
                return false;
            }
            List<BsonDocument> list = members.OfType<BsonDocument>().ToList();
            if (list.Any(IsOnThisMachine))
            {
                return false;
            }
            BsonDocument reached = list.FirstOrDefault(m => m.GetValue("self", false).ToBoolean());
            return reached != null && StateOf(reached) == STATE_PRIMARY;
        }

        /// <summary>
        /// State of every replica-set member, keyed by member name (host:port); empty when the database is not
        /// a replica set.
        /// </summary>
        public static Dictionary<string, Node> GetMongoNodeStatus()
        {
            Dictionary<string, Node> nodes = new Dictionary<string, Node>();
            BsonArray members = GetMembers();
            if (members == null)
            {
                return nodes;
            }
            foreach (BsonDocument member in members.OfType<BsonDocument>())
            {
                Node node = new Node();
                node.Name = NameOf(member);
                node.State = StateOf(member);
                node.StateStr = member.GetValue("stateStr", "").ToString();
                nodes[node.Name] = node;
            }
            return nodes;
        }

        /// <summary>Names (host:port) of the replica-set members; empty when the database is not a replica set.</summary>
        public static List<string> GetNodes()
        {
            BsonArray members = GetMembers();
            if (members == null)
            {
                return new List<string>();
            }
            return members.OfType<BsonDocument>().Select(NameOf).ToList();
        }

        /// <summary>
        /// The "members" of replSetGetStatus, or null when the server is not a replica-set member.
        /// </summary>
        private static BsonArray GetMembers()
        {
            IMongoDatabase admin;
            try
            {
                // MongoContext keeps its IMongoDatabase to itself; a collection's Database leads to the same client.
                admin = new MongoContext().Migration.Database.Client.GetDatabase("admin");
            }
            catch (Exception e)
            {
                log.Error("Cannot reach the MongoDB client: " + e.Message);
                return null;
            }

            try
            {
                BsonDocument status = admin.RunCommand<BsonDocument>(new BsonDocument("replSetGetStatus", 1));
                BsonValue members;
                if (status.TryGetValue("members", out members) && members.IsBsonArray)
                {
                    return members.AsBsonArray;
                }
                log.Debug("replSetGetStatus answered without members: not a replica set");
                return null;
            }
            catch (MongoCommandException e)
            {
                // e.g. NoReplicationEnabled (76) "not running with --replSet", or a server without the command
                log.Debug("MongoDB is not a replica set (" + e.Code + " " + e.CodeName + "): this node is not part of HA");
                return null;
            }
            catch (Exception e)
            {
                log.Error("Cannot read the MongoDB replica-set status: " + e.Message);
                return null;
            }
        }

        private static string NameOf(BsonDocument member)
        {
            return member.GetValue("name", "").ToString();
        }

        private static int StateOf(BsonDocument member)
        {
            BsonValue state = member.GetValue("state", BsonNull.Value);
            return state.IsNumeric ? state.ToInt32() : -1;
        }

        /// <summary>Whether the member's host (from "host:port") names this machine.</summary>
        private static bool IsOnThisMachine(BsonDocument member)
        {
            string host = HostOf(NameOf(member));
            if (host.Length == 0)
            {
                return false;
            }
            HashSet<string> names = LocalNames();
            if (names.Contains(host))
            {
                return true;
            }
            IPAddress address;
            if (IPAddress.TryParse(host, out address))
            {
                return IPAddress.IsLoopback(address) || names.Contains(address.ToString());
            }
            return false;
        }

        private static string HostOf(string name)
        {
            string host = name.Trim();
            if (host.StartsWith("["))
            {
                int close = host.IndexOf(']');
                return close > 0 ? host.Substring(1, close - 1).ToLowerInvariant() : host.ToLowerInvariant();
            }
            int colon = host.LastIndexOf(':');
            if (colon > 0 && host.IndexOf(':') == colon)
            {
                host = host.Substring(0, colon);
            }
            return host.ToLowerInvariant();
        }

        /// <summary>Host names and addresses of this machine (lower case).</summary>
        private static HashSet<string> LocalNames()
        {
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "localhost" };
            try
            {
                string hostName = Dns.GetHostName();
                names.Add(hostName.ToLowerInvariant());
                IPGlobalProperties properties = IPGlobalProperties.GetIPGlobalProperties();
                if (!string.IsNullOrEmpty(properties.DomainName))
                {
                    names.Add((hostName + "." + properties.DomainName).ToLowerInvariant());
                }
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    foreach (UnicastIPAddressInformation unicast in nic.GetIPProperties().UnicastAddresses)
                    {
                        names.Add(unicast.Address.ToString().ToLowerInvariant());
                    }
                }
            }
            catch (Exception e)
            {
                log.Warn("Cannot list this machine's names and addresses: " + e.Message);
            }
            return names;
        }
    }
}
