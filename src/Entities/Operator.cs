using System;
using MongoDB.Bson.Serialization.Attributes;

namespace ValraNix.API.Entities
{
    // BsonNoId: without it the driver's id convention would take the member "id" below as this class's id
    // and clash with BaseEntity.Id on "_id" (checked with MongoDB.Driver 3.14); Id stays the "_id".
    [BsonNoId]
    public class Operator : BaseEntity
    {
        private string _firstName;
        private string _lastName;
        private string _userId;
        private string _username;
        private string _email;
        private string _groupId;
        private string _ownerType;
        /// <summary>
        /// Null until a device is assigned.
        /// </summary>
        private Device _device;
        /// <summary>
        /// Defaults to false. Nothing in this class sets or clears it.
        /// </summary>
        private bool _deleted;
        private DateTime _lastModified;

        // OperatorModel filters on d => d.id and sets item.id; same value as Id (stored as "_id" and "id").
        public string id { get => Id; set => Id = value; }

        public string firstName { get => _firstName; set => _firstName = value; }
        public string lastName { get => _lastName; set => _lastName = value; }
        public string userId { get => _userId; set => _userId = value; }
        public string username { get => _username; set => _username = value; }

        // OperatorModel.GetOperatorByEmail filters on x => x.email; Startup sets and reads Email.
        // One stored field ("email"); Email is the same value under the other spelling.
        public string email { get => _email; set => _email = value; }

        [BsonIgnore]
        public string Email { get => _email; set => _email = value; }

        public string GroupId { get => _groupId; set => _groupId = value; }
        public string ownerType { get => _ownerType; set => _ownerType = value; }
        public Device Device { get => _device; set => _device = value; }
        public bool Deleted { get => _deleted; set => _deleted = value; }
        /// <summary>
        /// Non-nullable: when unset it reads as DateTime.MinValue.
        /// </summary>
        public DateTime LastModified { get => _lastModified; set => _lastModified = value; }
    }
}
