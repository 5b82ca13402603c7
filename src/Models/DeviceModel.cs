/*
 * Reads and writes device documents in a MongoDB collection through a single shared DeviceModel
 * reached via GetInstance, which opens one MongoContext on first use. Most queries are scoped by
 * tenant id, and the paged queries return a Page holding the items together with the offset, max
 * and full match count. Device names are matched case-insensitively as whole strings by escaping
 * them into anchored regexes. Lookups that find nothing return null or false instead of throwing,
 * and writes stamp LastModified with UTC time and overwrite TenantId with the caller's tenant.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using ValraNix.API.Entities;
using MongoDB.Bson;
using MongoDB.Driver;
using System.Text.RegularExpressions;
using Group = ValraNix.API.Entities.Group;
using ValraNix.API.Services;

namespace ValraNix.API.Models
{
    public class DeviceModel
    {
        /// <summary>
        /// Created lazily by GetInstance; the constructor is private, so outside code can only get
        /// this one shared object.
        /// </summary>
        private static DeviceModel _DeviceModelInstance = null;
        /// <summary>
        /// A shared filter builder for Device queries, used by every method here except
        /// GetDevicesByLimit, which also makes its own local builder.
        /// </summary>
        private static FilterDefinitionBuilder<Device> Builder = Builders<Device>.Filter;
        /// <summary>
        /// Set once by the constructor; every query in this class goes through its Device
        /// collection.
        /// </summary>
        IMongoContext context = null;

        private DeviceModel()
        {
            context = new MongoContext();
        }

        public static DeviceModel GetInstance()
        {
            if (_DeviceModelInstance == null)
            {
                _DeviceModelInstance = new DeviceModel();
            }
            return _DeviceModelInstance;
        }

        /// <summary>
        /// Get list of deviceinfo
        /// </summary>
        /// <returns>device info list</returns>
        public IList<Device> GetDevices()
        {
            // Matches every document with an always-true filter and orders the results by
            // LastModified, oldest first.
            return context.Device.Find<Device>(m => true).SortBy(m => m.LastModified).ToList();
        }

        /// <summary>
        /// Search devices
        /// </summary>
        /// <param name="query">Search string</param>
        /// <param name="offset">Offset</param>
        /// <param name="max">Max</param>
        /// <param name="tenantId"></param>
        /// <returns>Device list</returns>
        public Page<Device> SearchDevices(String query, int offset, int max, string tenantId)
        {
            Page<Device> result = new Page<Device>();
            // Gets the regex from the search service, which may also rewrite query, since it is
            // passed by ref.
            var regex = SearchService.TuneUpSearchString(ref query);
            // Counts all matches before paging, so TotalItems reports the full result size rather
            // than the size of the page.
            long count = context.Device.Find(Builder.And(
                    Builder.Or(
                        Builder.Regex(Device.KeyName, regex),
                        Builder.Regex(Device.KeyDescription, regex),
                        Builder.Regex(Device.KeyHardwareID, regex)
                        ),
                    Builder.Eq(Device.KeyTenantId, tenantId)
                )).Count();
            result.TotalItems = (int)count;
            result.CurrentOffset = offset;
            result.CurrentMax = max;
            // Uses the same filter as the count above; a device matches when its name, description
            // or hardware id matches the regex and it belongs to the tenant.
            List<Device> items = context.Device.Find(Builder.And(
                       Builder.Or(
                           Builder.Regex(Device.KeyName, regex),
                           Builder.Regex(Device.KeyDescription, regex),
                           Builder.Regex(Device.KeyHardwareID, regex)
                           ),
                       Builder.Eq(Device.KeyTenantId, tenantId)
                        )).Limit(max).Skip(offset).SortBy(m => m.LastModified)
                        .ToList();
            result.Items = items;
            return result;
        }

        /// <summary>
        /// Get devices by limit
        /// </summary>
        /// <param name="offset">offset</param>
        /// <param name="max">max</param>
        /// <param name="tenantId">tenantId</param>
        /// <returns></returns>
        public Page<Device> GetDevicesByLimit(int offset, int max,string tenantId)
        {
            var builder = Builders<Device>.Filter;
            // Matches any document whose tenant id field holds a string, which in effect spans all
            // tenants.
            var anyTenantFilter = builder.Type(Device.KeyTenantId, BsonType.String);
            var superTenantId = "000000000000000000000000";
            // Compares ordinally with the fixed super-tenant id; any other tenant only sees its
            // own devices.
            bool isSuperTenant = tenantId.Equals(superTenantId);
            FilterDefinition<Device> filter;
            //only super tenant has admin rights
            if (isSuperTenant)
            {
                filter = anyTenantFilter;
            }
            else
            {
                filter = builder.Eq(Device.KeyTenantId, tenantId);
            }
            long count = context.Device.Find(Builder.And(filter)).Count();
            List<Device> items = context.Device.Find(Builder.And(filter)).SortBy(m => m.Name).Limit(max).Skip(offset).ToList();
            // Fills each device's GroupName with one group lookup per device, skipping devices
            // that have no group id or whose group is not found.
            foreach (var d in items)
            {
                if (d.GroupId != null)
                {
                    Group group = GroupModel.GetInstance().GetGroup(d.GroupId);
                    if (group != null)
                    {
                        d.GroupName = group.Name;
                    }
                }
            }
            Page<Device> result = new Page<Device>();
            result.CurrentOffset = offset;
            result.CurrentMax = max;
            result.Items = items;
            result.TotalItems = (int)count;
            return result;
        }
        /// <summary>
        /// Get device by device id
        /// </summary>
        /// <param name="id">device id</param>
        /// <returns>Device info</returns>
        public Device GetDevice(string id)
        {
            try
            {
                // First throws when no document matches, and the catch turns that into null, which
                // UpdateDevice relies on.
                return context.Device.Find(Builder.Eq(Device.KeyId, id)).First();
            }
            catch (Exception)
            {
                return null;
            }
        }
        public List<Device> GetDevicesByGroupId(string groupId)
        {
            // Returns an empty list, not null, when the group has no devices; the tenant is not
            // checked here.
            List<Device> items = context.Device.Find(Builder.Eq(Device.KeyGroupId, groupId)).ToList();
            return items;
        }

        /// <summary>
        /// Validate device name in the group
        /// </summary>
        /// <param name="name">device name</param>
        /// <param name="groupId">groupId</param>
        /// <param name="tenantId">tenant Id</param>
        /// <returns>true or false</returns>
        public bool ValidateDeviceNameInGroup(string name, string groupId, string tenantId)
        {
            bool result = false;
            try
            {
                if (name == null)
                {
                    return false;
                }
                // Escaping keeps regex characters literal, so for name "a.b" the pattern is ^a\.b$
                // with IgnoreCase, which matches "A.B" but not "aXb".
                Device d = context.Device.Find(
                    Builder.And(
                        Builder.Eq(Device.KeyGroupId, groupId),
                        Builder.Regex(Device.KeyName, new BsonRegularExpression(new Regex("^" + Regex.Escape(name) + "$", RegexOptions.IgnoreCase))),
                        Builder.Eq("TenantId", tenantId)
                    )
                ).First();
                // A true result means a device with this name already exists in the group for this
                // tenant; when there is no match, First throws and the catch returns false.
                if (d != null)
                {
                    result = true;
                }
            }
            catch
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Insert device to the database
        /// </summary>
        /// <param name="item">device info</param>
        /// <param name="tenantId">Related tenantId</param>
        /// <returns></returns>
        public Device AddDevice(Device item, string tenantId)
        {
            // Any Id already on the item is replaced with a freshly generated ObjectId string.
            item.Id = ObjectId.GenerateNewId().ToString();

            item.LastModified = DateTime.UtcNow;
            item.TenantId = tenantId;

            context.Device.InsertOne(item);

            return item;
        }

        /// <summary>
        /// Remove device from the database
        /// </summary>
        /// <param name="id">device Id</param>
        /// <param name="tenantId"></param>
        /// <returns></returns>
        public bool RemoveDevice(String id, String tenantId)
        {
            // Requires both the id and the tenant to match, so a device owned by another tenant is
            // never deleted.
            FilterDefinition<Device> filter = Builder.And(Builders<Device>.Filter.Eq(m => m.Id, id), Builder.Eq(Device.KeyTenantId, tenantId));

            var result = context.Device.DeleteOne(filter);
            // Returns false when nothing matched the id and tenant together.
            return result.DeletedCount == 1;
        }

        /// <summary>
        /// Update device info
        /// </summary>
        /// <param name="id">device id</param>
        /// <param name="item">device info</param>
        /// <returns>true or false</returns>
        public bool UpdateDevice(String id, Device item, string tenantId)
        {
            Device old = GetDevice(id);
            // Refuses only when the device exists under another tenant; a missing device goes on
            // to the upsert below.
            if (old != null && old.TenantId != tenantId) return false;
            item.LastModified = DateTime.UtcNow;
            item.TenantId = tenantId;
            // The upsert inserts the item when no document has this id; the method returns true
            // when the driver reports at least one modified document.
            ReplaceOneResult updateResult = context.Device.ReplaceOne(d => d.Id.Equals(id), item, new UpdateOptions { IsUpsert = true });
            return updateResult.ModifiedCount >= 1;
        }

        /// <summary>
        /// Get device information by device Name
        /// </summary>
        /// <param name="name">device Name</param>
        /// <returns>device Information</returns>
        public Device GetDeviceByName(String name)
        {
            try
            {
                if (name == null)
                    return null;
                // Matches on the escaped, anchored, case-insensitive name alone, with no tenant
                // filter; when there is no match, First throws and the catch returns null.
                Device d = context.Device.Find(
                    Builder.And(
                        Builder.Regex(Device.KeyName, new BsonRegularExpression(new Regex("^" + Regex.Escape(name) + "$", RegexOptions.IgnoreCase)))
                    )
                ).First();
                return d;
            }
            catch
            {
                return null;
            }
        }
    }
}
