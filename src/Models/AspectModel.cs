/*
 * Stores and retrieves one Aspect per operator in MongoDB, with the layout held as raw bytes.
 * Callers get the shared instance through GetInstance, which builds the MongoContext once on first
 * use. AddAspect works as an upsert: it looks up the operator's record through GetByOperator,
 * inserts a new document with a fresh ObjectId when the lookup finds none, and otherwise
 * overwrites only the Layout of the existing document.
 */
using System;
using System.Linq;
using ValraNix.API.Entities;
using MongoDB.Bson;
using MongoDB.Driver;
using log4net;
using System.Reflection;

namespace ValraNix.API.Models
{
    /// <summary>
    /// 扩展页面模型定义
    /// </summary>
    public class AspectModel
    {
        /// <summary>
        /// Created in the private constructor, so every call shares the one context of the single
        /// instance.
        /// </summary>
        IMongoContext _context = null; //数据上下文
        private static AspectModel _aspectModel;  //本类的实例
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType); //log4net日志
        private static FilterDefinitionBuilder<Aspect> Filter = Builders<Aspect>.Filter; //查询条件构造器

        #region 单例模式构造函数及静态方法
        private AspectModel()
        {
            _context = new MongoContext();
        }

        /// <summary>
        /// 提供实例化获取方法
        /// </summary>
        /// <returns>AspectModel的静态实例，单例模式</returns>
        public static AspectModel GetInstance()
        {
            // Built lazily on the first call; later calls return the same object.
            if (_aspectModel == null)
                _aspectModel = new AspectModel();

            return _aspectModel;
        }
        #endregion

        /// <summary>
        /// 根据运营商Id查找数据库扩展页面的ORM结构存储
        /// </summary>
        /// <param name="operatorId">运营商Id</param>
        /// <returns>扩展页面的ORM结构存储</returns>
        public Aspect GetByOperator(string operatorId)
        {
            Aspect aspect = null;
            try
            {
                // First throws when no document matches, so an unknown operatorId ends in the
                // catch below instead of returning null.
                aspect = _context.Aspect.Find(Filter.Eq("OperatorId", operatorId)).First();
            }
            catch (Exception e)
            {
                _logger.Error("GetByOperator-查询数据失败:" + e.ToString());
                throw e;
            }
            return aspect;
        }

        /// <summary>
        /// 添加扩展页面
        /// </summary>
        /// <param name="fileBytes">扩展页面</param>
        /// <param name="operatorId">运营商Id</param>
        /// <returns></returns>
        public Aspect AddAspect(byte[] fileBytes, string operatorId)
        {
            Aspect aspect = null;
            try
            {
                // A failed lookup, including the no-match case, is only logged here, which leaves
                // aspect null so the insert branch runs.
                aspect = GetByOperator(operatorId);
            }
            catch (Exception e) {
                _logger.Error("AddAspect-查询数据失败，OperatorId:" + operatorId + ",原因：" + e.ToString());
            }

            if (aspect == null)
            {
                aspect = new Aspect();

                #region 添加扩展页面
                aspect.OperatorId = operatorId;
                // The Id is set on the client, so the returned Aspect already carries it after
                // InsertOne.
                aspect.Id = ObjectId.GenerateNewId().ToString();
                aspect.Layout = fileBytes;
                try
                {
                    _context.Aspect.InsertOne(aspect);
                }
                catch (Exception e)
                {
                    _logger.Error("AddAspect_添加扩展页面:" + e.ToString());
                    // A failed insert returns null to the caller, while a failed update below is
                    // logged and rethrown.
                    return null;
                }
                #endregion
            }
            else
            {
                #region 修改扩展页面
                UpdateDefinition<Aspect> updateDefinition = Builders<Aspect>.Update.Set(it => it.Layout, fileBytes); //构造更新条件
                try
                {
                    // Matches on the stored Id and changes only Layout, so OperatorId and Id keep
                    // their values.
                    _context.Aspect.UpdateOne(Filter.Eq("_id", aspect.Id), updateDefinition);
                }
                catch (Exception e)
                {
                    _logger.Error("AddAspect_修改扩展页面:" + e.ToString());
                    throw e;
                }
                #endregion
            }
            return aspect;
        }
    }
}
