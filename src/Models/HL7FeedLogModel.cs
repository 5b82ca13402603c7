/*
 * Writes HL7 feed log entries to the Mongo HL7FeedLog collection through one lazily created shared
 * instance. Add assigns a fresh ObjectId string as the Id, inserts the item and returns that same
 * item.
 */
using log4net;
using MongoDB.Bson;
using System.Reflection;
using ValraNix.API.Entities;

namespace ValraNix.API.Models
{
    public class HL7FeedLogModel
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private IMongoContext _context;
        private static HL7FeedLogModel instance = null;
        private HL7FeedLogModel()
        {
            _context = new MongoContext();
        }

        public static HL7FeedLogModel GetInstance()
        {
            if (instance == null)
            {
                instance = new HL7FeedLogModel();
            }
            return instance;
        }

        public HL7FeedLog Add(HL7FeedLog item)
        {
            // The Id is set before InsertOne so that the returned item carries the key the
            // document was stored under.
            item.Id = ObjectId.GenerateNewId().ToString();
            _context.HL7FeedLog.InsertOne(item);
            return item;
        }
    }
}
