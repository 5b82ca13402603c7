/*
 * Supplies one lazily created shared report model that holds a MongoDB context and a prebuilt User
 * filter builder. It defines no queries itself, so callers reach it only through GetInstance.
 */
using ValraNix.API.Entities;
using log4net;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Linq;
using Newtonsoft.Json;

namespace ValraNix.API.Models  
{
    public class ReportCallTypeByTimeModel
    {
        protected static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private IMongoContext _context;

        private ReportCallTypeByTimeModel()
        {
            _context = new MongoContext();
        }
        private static ReportCallTypeByTimeModel instance = null;
        private static FilterDefinitionBuilder<User> _builder = Builders<User>.Filter;

        /// <summary>
        /// Builds the instance on the first call and hands back that same object afterwards, so
        /// every caller shares one MongoContext.
        /// </summary>
        public static ReportCallTypeByTimeModel GetInstance()
        {
            if (instance == null)
            {
                instance = new ReportCallTypeByTimeModel();
            }
            return instance;
        }
    }
}
