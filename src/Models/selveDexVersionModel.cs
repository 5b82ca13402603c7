/*
 * Keeps the selveDexVersion collection as a single current record through a lazily created shared
 * instance. GetaCOVersion reads every document, and ChangeaCOVersion replaces the whole collection
 * with the given item.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using System.Collections.Generic;
using ValraNix.API.Models;
using ValraNix.API.Entities;

namespace ValraNix.API.Models
{
    /// <summary>
    /// aCO版本号数据操作
    /// </summary>
    public class selveDexVersionModel
    {
        private IMongoContext _context = null;
        //---Singleton start
        private static selveDexVersionModel _selveDexVersionModel;
        private selveDexVersionModel()
        {
            _context = new MongoContext();
        }

        public static selveDexVersionModel GetInstance()
        {
            if (_selveDexVersionModel == null)
                _selveDexVersionModel = new selveDexVersionModel();

            return _selveDexVersionModel;
        }
        //---Singleton end

        /// <summary>
        /// 获得aCO版本号信息
        /// </summary>
        /// <returns>ACO版本号</returns>
        public List<Entities.selveDexVersion> GetaCOVersion()
        {
            //查询所有ACo的版本号
            return _context.selveDexVersion.Find(a => true).ToList();
        }

        /// <summary>
        /// 修改aCO版本号信息
        /// </summary>
        /// <param name="item">ACO版本号</param>
        /// <returns>ACO版本号</returns>
        public selveDexVersion ChangeaCOVersion(selveDexVersion item)
        {
            // Any Id the caller set is replaced, so each change stores a new document id.
            item.Id = ObjectId.GenerateNewId().ToString();

            // An empty BsonDocument filter matches every document, so all older versions are
            // removed before the insert; if InsertOne then fails, the collection is left empty.
            _context.selveDexVersion.DeleteMany(new BsonDocument());
            _context.selveDexVersion.InsertOne(item);

            return item;
        }
    }
}
