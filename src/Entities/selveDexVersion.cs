using System.ComponentModel.DataAnnotations;

namespace ValraNix.API.Entities
{
    public class selveDexVersion : BaseEntity
    {
        private string aCOversion;

        public string version
        {
            get => aCOversion;
            set => aCOversion = value;
        }
    }
}
