/*
 * Extends BaseEntity with a flag, a credit count and a logged-user counter, each a plain property
 * with no validation.
 */
namespace ValraNix.API.Entities
{
    public class Tenant : BaseEntity
    {

        private bool _hasInfoTied;
        private int _credits;


        public bool HasInfoTied { get => _hasInfoTied; set => _hasInfoTied = value; }
        public int Credits { get => _credits; set => _credits = value; }

        // UTILIZED TO COUNT USERS THAT ARE LOGGED IN
        private int _loggedUser;

        public int LoggedUser { get => _loggedUser; set => _loggedUser = value; }
    }
}
