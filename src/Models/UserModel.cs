/*
 * Reads and writes user records in the MongoDB users collection for one shared UserModel
 * singleton, which owns a single MongoContext. Almost every read treats a user as live when its
 * Deleted field is missing or false, and most lists run one query for the total count and a second
 * for a page sorted newest LastModified first. Visibility follows the caller's Authority: a
 * SuperAdmin sees every tenant, and other callers see only tenants in their ManagedTenantList.
 * Writes stamp LastModified, encrypt passwords through EncryptProxy, and run DeleteAuthority
 * before saving, and updates consult TenantModel for tenant checks.
 */
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Linq;
using MongoDB.Bson;
using log4net;
using ValraNix.API.Services;
using valranix.Services.security;
using ValraNix.API.Entities;
using ValraNix.API.Services.security;

namespace ValraNix.API.Models
{
   public class UserModel
    {
        /// <summary>
        /// One logger shared by all instances, named after the UserModel type.
        /// </summary>
        protected static readonly ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private IMongoContext mongoContext = null;
        private static UserModel _instance = null;

       /// <summary>
       /// The builder is stateless, so one static copy serves every query the class builds.
       /// </summary>
       private static FilterDefinitionBuilder<User> Filter = null;
     
        static UserModel()
        {
            Filter = Builders<User>.Filter;
        }

       private UserModel()
        {
            mongoContext = new MongoContext();
        }

       /// <summary>
       /// The first call creates the instance and every later call returns that same object, so all
       /// callers share one MongoContext.
       /// </summary>
       public static UserModel GetInstance()
       {
           if (_instance == null)
               _instance = new UserModel();
           return _instance;
       }

       /// <summary>
       /// A SuperAdmin matches any user that has a TenantId field, while other callers match only
       /// users whose TenantId is in their own ManagedTenantList, so a null list yields an empty In
       /// filter and no results. SuperAdmins are never listed. The count ignores paging, so with
       /// offset 20 and max 10, TotalItems is the full match count and Items holds the 21st to 30th
       /// newest.
       /// </summary>
       public Page<User> GetManagedUsers(int offset, int max, User user)
       {
        // The list is copied into a BsonArray because Filter.In takes it as the set of allowed
        // TenantId values.
        var managedTenantList = new BsonArray();

            if (user.ManagedTenantList != null)
                foreach (string ten in user.ManagedTenantList)
                    managedTenantList.Add(ten);

            var systemTenantFilter = user.Role.Authority.Equals(Authority.SuperAdmin) ? Filter.Exists("TenantId") : Filter.In("TenantId", managedTenantList);

           // Deleted is matched as missing or false, so older documents without the field still
           // count as live.
           var filter = Filter.And(
                Filter.Or(
                   Filter.Not(Filter.Exists("Deleted")),
                   Filter.Eq("Deleted", false)),
                Filter.Ne("Role.Authority", Authority.SuperAdmin.ToString()),
                systemTenantFilter);
           long count = mongoContext.Users.Find(filter).Count();

            List<User> returnResult = mongoContext.Users.Find(filter).SortByDescending(p => p.LastModified).Limit(max).Skip(offset).ToList();

            Page<User> result = new Page<User>();

           result.CurrentOffset = offset;
           // The count is cast to int, which limits TotalItems to the int range.
           result.TotalItems = (int)count;
           result.Items = returnResult;
           result.CurrentMax = max;
           return result;
       }

        /// <summary>
        /// A user matches when tenantId is either its home TenantId or an entry in
        /// Role.ManagedTenantList, and SuperAdmins are left out.
        /// </summary>
        public Page<User> GetUsersNotSuperAdmin(int offset, int max, string tenantId)
        {
            var filter = Filter.And(
                Filter.Or(Filter.Not(Filter.Exists("Deleted")), Filter.Eq("Deleted", false)),
                Filter.Ne("Role.Authority", Authority.SuperAdmin.ToString()),
                Filter.Or(Filter.Eq("Role.ManagedTenantList", tenantId), Filter.Eq("TenantId", tenantId)));
            long count = mongoContext.Users.Find(filter).Count();

            List<User> returnResult = mongoContext.Users.Find(filter).SortByDescending(p => p.LastModified).Limit(max).Skip(offset).ToList();

            Page<User> result = new Page<User>();

            result.CurrentOffset = offset;
            result.TotalItems = (int)count;
            result.Items = returnResult;
            result.CurrentMax = max;
            return result;
        }

        /// <summary>
        /// Returns every live AccountAdmin across all tenants, unpaged. Authority is compared by
        /// its string name.
        /// </summary>
        public List<User> GetUsersAccountAdmin()
        {
            return mongoContext.Users.Find(Filter.And(Filter.Or(Filter.Not(Filter.Exists("Deleted")), Filter.Eq("Deleted", false)), Filter.Eq("Role.Authority", Authority.AccountAdmin.ToString()))).ToList();
        }

        /// <summary>
        /// Filters and pages in memory rather than in the database, so every live AccountAdmin is
        /// loaded first.
        /// </summary>
        public Page<User> GetUsersAccountAdmin(int offset, int max,  string tenantId, User user)
        {
            var adminList = GetUsersAccountAdmin();

            var filterAdmin = new List<User>();

            foreach (var item in adminList)
            {
                // A SuperAdmin takes the whole list at once. When adminList is empty the loop
                // never runs, and the result is empty anyway.
                if (user.Role.Authority.Equals(Authority.SuperAdmin))
                {
                    filterAdmin = adminList;
                    break;
                }
                    
                // A caller with no managed tenants matches no admin, so the result stays empty.
                if (user.ManagedTenantList == null)
                    continue;

                if (user.ManagedTenantList.Count() <= 0)
                    continue;

                // An admin is kept when it shares at least one tenant with the caller. The Id
                // check stops an admin that shares several tenants from being added twice.
                foreach (var ten in user.ManagedTenantList)
                    if (item.ManagedTenantList != null)
                        if (item.ManagedTenantList.Contains(ten))
                            if (!filterAdmin.Exists(c => c.Id == item.Id))
                                filterAdmin.Add(item);
            }

            Page<User> result = new Page<User>();

            // GetRange throws when offset plus max runs past the end, and the catch then returns
            // whatever remains. With 25 admins, offset 20 and max 10, GetRange fails and Skip
            // returns the last 5.
            try { result.Items = filterAdmin.GetRange(offset, max);}
            catch (SystemException ex) { result.Items = filterAdmin.Skip(offset).ToList(); }

            // TotalItems is the size of the filtered list, before paging.
            result.TotalItems = filterAdmin.Count;
            return result;
        }

        /// <summary>
        /// Same tenant match as GetUsersNotSuperAdmin, but it keeps only users whose Authority is
        /// ConsoleAdmin.
        /// </summary>
        public Page<User> GetUsersConsoleAdmin(int offset, int max, string tenantId)
        {
            var filter = Filter.And(
                Filter.Or(Filter.Not(Filter.Exists("Deleted")), Filter.Eq("Deleted", false)),
                Filter.Eq("Role.Authority", Authority.ConsoleAdmin.ToString()),
                Filter.Or(Filter.Eq("Role.ManagedTenantList", tenantId), Filter.Eq("TenantId", tenantId)));

            long count = mongoContext.Users.Find(filter).Count();

        List<User> returnResult = mongoContext.Users.Find(filter).SortByDescending(p => p.LastModified).Limit(max).Skip(offset).ToList();

            Page<User> result = new Page<User>();

            result.CurrentOffset = offset;
            result.TotalItems = (int)count;
            result.Items = returnResult;
            result.CurrentMax = max;
            return result;
        }

        /// <summary>
        /// All live users in every tenant, newest first, unpaged.
        /// </summary>
        public IList<User> GetUsers()
        {            
            return mongoContext.Users.Find(Filter.Or(Filter.Not(Filter.Exists("Deleted")), Filter.Eq("Deleted", false))).SortByDescending(p => p.LastModified).ToList();
        }

        public List<User> GetUsersByTenant(string tenantId)
        {
            // Matches only Deleted equal to false, so documents without a Deleted field are
            // excluded here, unlike the other reads.
            return mongoContext.Users.Find(Filter.And(Filter.Eq("TenantId", tenantId), Filter.Eq("Deleted", false))).ToList();
        }

        public IList<User> GetAllUsers()
        {
            // No Deleted filter, so soft-deleted users are included.
            return mongoContext.Users.Find(p => true).SortByDescending(p => p.LastModified).ToList();
        }


       public User GetUser(string id)
        {
            try
            {
                // First throws when nothing matches, and the catch turns that and any other
                // failure into null.
                var result = mongoContext.Users.Find(Filter.And(Filter.Or(Filter.Not(Filter.Exists("Deleted")), Filter.Eq("Deleted", false)), Filter.Eq("Id", id))).First();
                return result;
            }
            catch { return null; }
        }

        public BaseEntity GetUserForGenericView(string id)
        {
            try
            {
                // Single throws on zero or on more than one match, so both cases return null.
                var user = mongoContext.Users.Find(Filter.And(Filter.Or(Filter.Not(Filter.Exists("Deleted")), Filter.Eq("Deleted", false)), Filter.Eq("Id", id))).Single();
                BaseEntity baseEntity = new BaseEntity();
                baseEntity.Id = user.Id;
                baseEntity.Name = user.UserName;
                return baseEntity;
            }
            catch { return null; }
        }

        public User GetUserByEmail(string email)
        {
            try
            {
                log.Debug("Getting user from userModel by email : " + email);
                var user = mongoContext.Users.Find(Filter.And(Filter.Or(Filter.Not(Filter.Exists("Deleted")),Filter.Eq("Deleted",false)),
                    Filter.Regex("Email", BsonRegularExpression.Create(new Regex("^" + Regex.Escape(email ?? string.Empty) + "$", RegexOptions.IgnoreCase))))).First();

                // First has already thrown when nothing matched, so this only logs a found user.
                if (user != null)
                    log.Debug("User found: " + user.Id);
                
                return user;
            }
            catch
            {
                return null;
            }
        }

       public User GetUserByUserName(string username)
        {
            try
            {
                // Whole-name, case-insensitive match. Regex.Escape stops characters in the name
                // from acting as pattern syntax.
                var result = mongoContext.Users.Find(Filter.And(Filter.Or(Filter.Not(Filter.Exists("Deleted")), Filter.Eq("Deleted", false)), Filter.Regex("UserName", BsonRegularExpression.Create(new Regex("^" + Regex.Escape(username ?? string.Empty) + "$", RegexOptions.IgnoreCase))))).First();
                return result;
            }
            catch
            {
                return null;
            }
        }

        public User GetProviderUser(string providerUserName)
        {
            try
            {
                // No Deleted filter here, so a soft-deleted provider user is still returned.
                var result = mongoContext.Users.Find(Filter.Regex("ProviderUserName", BsonRegularExpression.Create(new Regex("^" + Regex.Escape(providerUserName ?? string.Empty) + "$", RegexOptions.IgnoreCase)))).First();
                return result;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns an empty list rather than null when nothing matches. UpdateUser relies on this
        /// to detect a username already in use in the tenant.
        /// </summary>
        public List<User> GetUserByUserNameAndTenantId(string username, string tenantId)
        {
            var result = mongoContext.Users.Find(Filter.And(Filter.Or(Filter.Not(Filter.Exists("Deleted")), Filter.Eq("Deleted", false)),
                Filter.Or(Filter.Eq("Role.ManagedTenantList", tenantId), Filter.Eq("TenantId", tenantId)),
                Filter.Regex("UserName", BsonRegularExpression.Create(new Regex("^" + Regex.Escape(username ?? string.Empty) + "$", RegexOptions.IgnoreCase))))).ToList();

            return result;
        }

        public User GetUserByUserNameAndTenantName(string username, string tenantName)
        {
            try
            {
                // If the tenant lookup yields null or throws, the failure is caught below and the
                // method returns null.
                Tenant tenant = TenantModel.GetInstance().GetTenantsByName(tenantName);

                return mongoContext.Users.Find(Filter.And(Filter.Or(Filter.Not(Filter.Exists("Deleted")), 
                    Filter.Eq("Deleted", false)), Filter.Eq("TenantId", tenant.Id), Filter.Regex("UserName", BsonRegularExpression.Create(new Regex("^" + Regex.Escape(username ?? string.Empty) + "$", RegexOptions.IgnoreCase))))).First();
            }
            catch
            {
                return null;
            }

        }

        /// <summary>
        /// Matches the query as a case-insensitive substring of any of seven fields, within the
        /// same tenant scope as GetManagedUsers. A null or empty query becomes ".*.*", which
        /// matches any user that has a string in at least one of those fields.
        /// </summary>
        public Page<User> SearchManaged(string query, int offset, int max, User user)
        {
            var regex = BsonRegularExpression.Create(new Regex(".*" + Regex.Escape(query ?? string.Empty) + ".*", RegexOptions.IgnoreCase));

            var managedTenantList = new BsonArray();

            if (user.ManagedTenantList != null)
            foreach (string ten in user.ManagedTenantList)
                managedTenantList.Add(ten);

            var systemTenantFilter = user.Role.Authority.Equals(Authority.SuperAdmin) ? Filter.Exists("TenantId") : Filter.In("TenantId", managedTenantList);

            var filter = Filter.And(
                Filter.Or(Filter.Not(Filter.Exists("Deleted")), Filter.Eq("Deleted", false)),
                Filter.Or(
                    Filter.Regex("UserName", regex),
                    Filter.Regex("FirstName", regex),
                    Filter.Regex("Email", regex),
                    Filter.Regex("Ticket", regex),
                    Filter.Regex("LastName", regex),
                    Filter.Regex("Tenant", regex),
                    Filter.Regex("Role.Name", regex)),
                Filter.Ne("Role.Authority", Authority.SuperAdmin.ToString()),
                systemTenantFilter);

            long count = mongoContext.Users.Find(filter).Count();

            List<User> returnResult = mongoContext.Users.Find(filter).SortByDescending(p => p.LastModified).Limit(max).Skip(offset).ToList();

            Page<User> result = new Page<User>();

            // Only TotalItems and Items are filled here, so CurrentOffset and CurrentMax keep
            // their defaults.
            result.TotalItems = (int)count;
            result.Items = returnResult;
            return result;

        }

        /// <summary>
        /// Same seven-field substring match as SearchManaged, but limited to ConsoleAdmins tied to
        /// tenantId by home tenant or by Role.ManagedTenantList.
        /// </summary>
        public Page<User> Search(string query, int offset, int max, string tenantId)
        {
            var regex = BsonRegularExpression.Create(new Regex(".*" + Regex.Escape(query ?? string.Empty) + ".*", RegexOptions.IgnoreCase));

     

            var filter = Filter.And(
                Filter.Or(Filter.Not(Filter.Exists("Deleted")), Filter.Eq("Deleted", false)),
                Filter.Or(
                    Filter.Regex("UserName", regex),
                    Filter.Regex("FirstName", regex),
                    Filter.Regex("Email", regex),
                    Filter.Regex("Ticket", regex),
                    Filter.Regex("LastName", regex),
                    Filter.Regex("Tenant", regex),
                    Filter.Regex("Role.Name", regex)),
                Filter.Eq("Role.Authority", Authority.ConsoleAdmin.ToString()),
                Filter.Or(Filter.Eq("Role.ManagedTenantList", tenantId), Filter.Eq("TenantId", tenantId)));

            long count = mongoContext.Users.Find(filter).Count();

            List<User> returnResult = mongoContext.Users.Find(filter).SortByDescending(p => p.LastModified).Limit(max).Skip(offset).ToList();

            Page<User> result = new Page<User>();

            result.TotalItems = (int)count;
            result.Items = returnResult;
            return result;

        }

        /// <summary>
        /// Requires item.Role and item.Email to be non-null: a null Email throws on ToLower before
        /// any insert happens. The caller's object is changed in place and returned with its new
        /// Id.
        /// </summary>
        public User AddUser(User item, string tenantId)
        {

            item.Id = ObjectId.GenerateNewId().ToString();

            item.Deleted = false;
            item.LastModified = DateTime.UtcNow;
            if (item.Password != null)
            {
                // Only a non-null password is encrypted. A null one is stored as null.
                item.Password = EncryptProxy.Encrypt(item.Password);
            }

            //#change to storing email as lowercase
            item.Email = item.Email.ToLower();

            //set user's tenant from current principal's tenantId
            item.TenantId = tenantId;

            // Runs before the insert, so a ConsoleAdmin is never saved with managed tenants.
            DeleteAuthority(item);

            mongoContext.Users.InsertOne(item);

            //return created user
            return item;
        }

        /// <summary>
        /// Unlike AddUser, this does not set Deleted and does not run DeleteAuthority, so the
        /// role's managed tenants are stored as given.
        /// </summary>
        public User AddProviderUser(User item, string tenantId)
        {
            var id = ObjectId.GenerateNewId();
            item.Id = id.ToString();

            item.LastModified = DateTime.UtcNow;

            if (item.Password != null)
                item.Password = EncryptProxy.Encrypt(item.Password);

        //#change to storing email as lowercase
            item.Email = item.Email.ToLower();

        //set user's tenant from current principal's tenantId
            item.TenantId = tenantId;

            mongoContext.Users.InsertOne(item);

            //return created user
            return item;
        }

        /// <summary>
        /// A soft delete: the document stays in the collection with Deleted set to true. The result
        /// is false when the user is missing or when UpdateUser refuses the change.
        /// </summary>
        public bool RemoveUser(string id, string tenantId)
        {
        User user = GetUser(id);

            if (user == null)
                return false;

        user.Deleted = true;
            // Passes through every UpdateUser check, so removing a user whose TenantId is the
            // system tenant returns false.
            return UpdateUser(id, user, tenantId);
        }

       public bool UpdateUser(string id, User item, string tenantId)
        {
            // LastModified is stamped before any check, so the caller's object changes even when
            // the update is refused.
            item.LastModified = DateTime.UtcNow;

            User persistedItem = GetUser(id);

            log.Debug("User: getting user update from id");

            if (persistedItem == null)
            {
                log.Debug("User update : user does not exist.");
                return false;
            }

            // Uniqueness is checked only when the name changes, against live users tied to
            // tenantId by home tenant or by Role.ManagedTenantList.
            if (persistedItem.UserName != item.UserName)
            {
                log.Debug("Username changed from: " + persistedItem.UserName);
            
                log.Debug("To: " + item.UserName);

                var users = GetUserByUserNameAndTenantId(item.UserName, tenantId);

                if (users != null && users.Count > 0)
                {
                    log.Debug("Username in use");
                    return false;
                }
            }

            if (item.Password != null)
            {
                // Stored passwords are already encrypted, so an incoming value equal to the stored
                // one is taken as unchanged and kept as is. Any other value is treated as new
                // plain text and encrypted.
                if (persistedItem.Password == null || !persistedItem.Password.Equals(item.Password))
                {
                    log.Debug("You are resetting password, therefor putting new password in item object");
                    item.Password = EncryptProxy.Encrypt(item.Password);
                }
                else
                {
                    log.Debug("You are not changing the password of the user");
                }
            }

            // A non-system tenant must exist, or the update fails. A ConsoleAdmin is then moved to
            // the caller's tenantId. A user assigned to the system tenant is refused, and a null
            // TenantId skips both checks.
            if (item.TenantId != null &&
                item.TenantId != TenantModel.systemTenantId)
            {
                Tenant currentTenant = TenantModel.GetInstance().GetTenant(item.TenantId);

                if (currentTenant == null)
                    return false;

                if (item.Role.Authority == Authority.ConsoleAdmin)
                    item.TenantId = tenantId;

            } else if (item.TenantId != null && item.TenantId.Equals(TenantModel.systemTenantId))
            {
                return false;
            }

            DeleteAuthority(item);
            // Replaces the whole document with the same Id. Because the upsert counts an inserted
            // document as zero modified, only a change to an existing user returns true.
            var ReplaceResult = mongoContext.Users.ReplaceOne(
                filter: p => p.Id.Equals(id),
                item, new UpdateOptions { IsUpsert = true });
            return ReplaceResult.ModifiedCount >= 1;
       }

        /// <summary>
        /// Skips the LastModified stamp, password encryption and tenant checks. Any exception is
        /// logged and reported as false.
        /// </summary>
        public bool UpdateUserFromMigration(string id, User item)
        {

            bool result = false;
            try
            {
                item.Id = id;

                DeleteAuthority(item);
                var replaceResult = mongoContext.Users.ReplaceOne(
                    filter: p => p.Id.Equals(id),
                    item, new UpdateOptions { IsUpsert = true });

                result = replaceResult.ModifiedCount >= 1;
            }
            catch
            {
                log.Error("Failed updating user: " + id + " from migration");
            }

           return result;


        }
               

       /// <summary>
       /// A ConsoleAdmin keeps no ManagedTenantList. The caller's list object is cleared in place,
       /// and item.Role must be non-null.
       /// </summary>
       private static void DeleteAuthority(User item)
       {
           var authority = item.Role.Authority;

            if (authority.Equals(Authority.ConsoleAdmin) && item.ManagedTenantList != null)
                item.ManagedTenantList.Clear();

       }

        /// Creates a new object populated with values from users
        public List<UserView> populateUserViewWithTenant(List<User> users, User currentUser)
        {
            // Password, TenantId and Deleted are not copied, so the view exposes only the listed
            // fields.
            var result = new List<UserView>();
            foreach (User user in users)
            {
                UserView userView = new UserView
                {
                    Email = user.Email,
                    FirstName = user.FirstName,
                    Id = user.Id,
                    LastName = user.LastName,
                    ManagedTenantList = new List<Tenant>(),
                    Role = user.Role,
                    UserName = user.UserName,
                    UserType = user.UserType
                };

                Tenant tenant;
                // With no managed tenants, the view lists the user's home tenant, whatever
                // GetTenant returns for it.
                if (user.ManagedTenantList == null ||
                    user.ManagedTenantList.Count == 0)
                    { //should not happen unless systemadmins are involved

                    tenant = TenantModel.GetInstance().GetTenant(user.TenantId);
                    userView.ManagedTenantList.Add(tenant);
                }
                else
                {
                    // Otherwise the view's list is replaced by the result of
                    // TenantModel.filterTenant for the current user and this user.
                    userView.ManagedTenantList = TenantModel.filterTenant(currentUser, user);
                }
            
                result.Add(userView);
            }

            return result;

        }
    }
}
