/*
 * Stores and queries per-operator call report records in a MongoDB collection, reached through one
 * shared context. Callers get the single instance from GetInstance, then search by operator and
 * start time, insert records with a fresh id, or purge old ones. Search results come back newest
 * first by StartAtTime.
 */
using ValraNix.API.Entities;
using ValraNix.API.Entities.Reporting;
using MongoDB.Bson;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValraNix.API.Models
{
    public class OperatorCallModel
    {
        #region Declare
        /// <summary>
        /// Created on the first GetInstance call and reused after that, so every caller shares one
        /// context.
        /// </summary>
        private static OperatorCallModel theInstance = null;
        private IMongoContext context;
        /// <summary>
        /// Shared filter builder used by the range search and the delete.
        /// </summary>
        private static FilterDefinitionBuilder<ReportCallByOperator> filter = Builders<ReportCallByOperator>.Filter;
        #endregion

        #region Constructor

        private OperatorCallModel()
        {
            this.context = new MongoContext();
        }

        #endregion
        #region The method will return the instance of this class
        
        public static OperatorCallModel GetInstance()
        {
            if (theInstance == null)
            {
                theInstance = new OperatorCallModel();
            }
            return theInstance;
        }
        #endregion
        #region Searching
        public ReportCallByOperator FindTheLastestOne(string operatorId)
        {
            try
            {
                // "default" selects the newest record across all operators. First throws when
                // nothing matches, and the catch turns that, or any other failure, into null.
                if (operatorId == "default")
                {
                    return context.ReportCallByOperator.Find(x => true).SortByDescending(x => x.StartAtTime).First();
                }

                return context.ReportCallByOperator.Find(Builders<ReportCallByOperator>.Filter.Eq(p => p.OperatorId, operatorId)).SortByDescending(x => x.StartAtTime).First();
            
            }
            catch(Exception e)
            {
                return null;
            }
            
        }
        
        
        public List<ReportCallByOperator> FindByOperatorIdAndStartAndEnd(string operatorId, DateTime start, DateTime end)
        {
            // "anyone" drops the operator condition. Both time bounds are inclusive.
            if (operatorId == "anyone")
            {
                return context.ReportCallByOperator.Find(
          filter.And(filter.Gte(p => p.StartAtTime, start),
          filter.Lte(p => p.StartAtTime, end))).SortByDescending(x => x.StartAtTime).ToList();
            }

            return context.ReportCallByOperator.Find(
                filter.And(filter.Eq(p => p.OperatorId, operatorId), filter.Gte(p => p.StartAtTime, start),
                filter.Lte(p => p.StartAtTime, end))).SortByDescending(x => x.StartAtTime).ToList();

        }
        #endregion
        #region Add Methods

        public bool RemoveFirstDayLastThreeMonths()
        {
             // Deletes records created on or before one calendar month before today's midnight.
             // Returns true only when at least one was removed.
             var result = context.ReportCallByOperator.DeleteMany(filter.Lte(a => a.CreatedOn, DateTime.Today.AddMonths(-1)));
             return result.DeletedCount >= 1 ? true : false;
        }
        public ReportCallByOperator Add(ReportCallByOperator item)
        {
            // Any Id the caller set is overwritten here, so the returned item carries the stored
            // id.
            item.Id = ObjectId.GenerateNewId().ToString();
            context.ReportCallByOperator.InsertOne(item);
            return item;
        }
        #endregion
    }
}
