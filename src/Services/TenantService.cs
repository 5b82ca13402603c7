/*
 * Builds the MongoDB aggregation $match stage that limits results to one tenant by comparing the
 * tenantId field with the given value.
 */
using ValraNix.API.Entities;
using ValraNix.API.Models;
using MongoDB.Bson;
using System.Reflection;

using log4net;

namespace ValraNix.API.Services
{
    public class TenantService
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        public static BsonDocument determineAggregationForTenant(string tenantId)
        {
            BsonDocument tenantIdDocument = null;
            // Both branches build the same stage, so "*" matches only documents whose tenantId is
            // literally "*", not every tenant.
            if ("*".Equals(tenantId)) // All tenant = *
            {
                tenantIdDocument = new BsonDocument {
                {
                    "$match", new BsonDocument {
                        {
                            "tenantId", tenantId
                        }
                    }
                }};
            }
            else
            {
                tenantIdDocument = new BsonDocument {
                {
                    "$match", new BsonDocument {
                        {
                            "tenantId", tenantId
                        }
                    }
                }};
            }
            // The caller receives a single pipeline stage document and must place it in its own
            // aggregation pipeline.
            return tenantIdDocument;
        }
    }
}
