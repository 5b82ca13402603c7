using System;

namespace ValraNix.API.Entities
{
    public class Note : BaseEntity
    {
        private string _content;
        private string _operatorId;
        /// <summary>
        /// The operator and owner names are copies kept beside their ids. Nothing here updates them
        /// when the person changes.
        /// </summary>
        private string _operatorFirstName;
        private string _operatorLastName;
        private string _noteOwnerId;
        private string _noteOwnerFirstName;
        private string _noteOwnerLastName;
        private string _groupId;
        /// <summary>
        /// Defaults to false, so a note is not public unless this is set.
        /// </summary>
        private bool _isPublic;
        /// <summary>
        /// Nullable, unlike LastModified on the other entities, so an unset time stays null instead
        /// of DateTime.MinValue.
        /// </summary>
        private DateTime? _lastModified;
        private string _noteType;
        private string _number;
        private string _entity;

        public string Content { get => _content; set => _content = value; }
        public string OperatorId { get => _operatorId; set => _operatorId = value; }
        public string OperatorFirstName { get => _operatorFirstName; set => _operatorFirstName = value; }
        public string OperatorLastName { get => _operatorLastName; set => _operatorLastName = value; }
        public string NoteOwnerId { get => _noteOwnerId; set => _noteOwnerId = value; }
        public string NoteOwnerFirstName { get => _noteOwnerFirstName; set => _noteOwnerFirstName = value; }
        public string NoteOwnerLastName { get => _noteOwnerLastName; set => _noteOwnerLastName = value; }
        public string GroupId { get => _groupId; set => _groupId = value; }
        public bool IsPublic { get => _isPublic; set => _isPublic = value; }
        public DateTime? LastModified { get => _lastModified; set => _lastModified = value; }
        public string NoteType { get => _noteType; set => _noteType = value; }
        public string Number { get => _number; set => _number = value; }
        public string Entity { get => _entity; set => _entity = value; }
    }
}
