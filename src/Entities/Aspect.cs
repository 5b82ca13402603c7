/*
 * Pairs an operator id with a raw byte-array layout, and inherits id, name, description and tenant
 * from BaseEntity.
 */
using System.ComponentModel.DataAnnotations;

namespace ValraNix.API.Entities
{
    public class Aspect : BaseEntity
    {
        private string _operatorId;

        private byte[] _layout;

        public string OperatorId { get => _operatorId; set => _operatorId = value; }
        public byte[] Layout { get => _layout; set => _layout = value; }
    }
}
