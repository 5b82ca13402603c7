/*
 * Provides MongoDB-backed reads and writes of operator records through one lazily created shared
 * instance that holds one context. Many queries treat a document as live when its Deleted field is
 * missing or false, and removal is a soft delete that goes through the full-document upsert in
 * UpdateOperator. The paged methods run the same filter twice, once to count and once to fetch a
 * page, then map results to OperatorView, looking up each group name through GroupModel. Lookups
 * by username, userId or email build anchored, escaped, case-insensitive regexes so that only the
 * whole value matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MongoDB.Bson;
using MongoDB.Driver;
using ValraNix.API.Entities;
using MongoDB.Bson.Serialization.Serializers;
using ValraNix.API.Services;

namespace ValraNix.API.Models
{
	public class OperatorModel
	{
		/// <summary>
		/// Created on the first GetInstance call and reused afterwards, so every caller shares the
		/// one context built in the constructor.
		/// </summary>
		private static OperatorModel _instance = null;

		/// <summary>
		/// Shared filter builder used to compose every query in this class.
		/// </summary>
		private static FilterDefinitionBuilder<Operator> filter = Builders<Operator>.Filter;

		private IMongoContext _context;

		private OperatorModel()
		{
			_context = new MongoContext();
		}

		public static OperatorModel GetInstance()
		{
			if (_instance == null)
			{
				_instance = new OperatorModel();
			}
			return _instance;
		}

		public IList<Operator> GetOperators()
		{
			// Matches only documents whose Deleted is stored as false, so documents without the
			// field are left out here, unlike the missing-or-false rule used elsewhere; results
			// are sorted by LastModified ascending.
			IList<Operator> _operators = _context.Operators.Find(filter.Eq(d => d.Deleted, false)).SortBy(d => d.LastModified).ToList();
			return _operators;
		}

		public IList<Operator> GetAllOperators()
		{
			// Matches every document, soft-deleted ones included.
			IList<Operator> _operators = _context.Operators.Find(filter.Where(d => true)).SortBy(d => d.LastModified).ToList();
			return _operators;
		}

		public Page<OperatorView> SearchOperators(string query, int offset, int max, string tenantId)
		{
			Page<OperatorView> page = new Page<OperatorView>();
			// The query string is passed by ref, so the call can change it; the returned regex is
			// tested against Name, firstName, lastName and userId.
			Regex search = SearchService.TuneUpSearchString(ref query);

            // The count uses the same filter as the page fetch, so TotalItems is the number of all
            // matches in the tenant, not just the returned page.
            long totalCounted = _context.Operators.Find(filter.And(filter.Or(filter.Not(filter.Exists(d => d.Deleted)), filter.Eq(d => d.Deleted, false)), filter.Or(filter.Regex(d => d.Name, search), filter.Regex(d => d.firstName, search), filter.Regex(d => d.lastName, search), filter.Regex(d => d.userId, search)), filter.Eq(d => d.TenantId, tenantId))).CountDocuments();
			page.TotalItems = (int)totalCounted;

			// aplica filtros de busqueda
			List<Operator> operators = _context.Operators.Find(filter.And(filter.Or(
					filter.Not(filter.Exists(d => d.Deleted)), filter.Eq(d => d.Deleted, false)),
					filter.Or(filter.Regex(d=>d.Name, search), filter.Regex(d => d.firstName, search), filter.Regex(d => d.lastName, search), filter.Regex(d => d.userId, search)),
					filter.Eq(d => d.TenantId, tenantId)
				)).SortBy(d => d.LastModified).Limit(max).Skip(offset).ToList();
			List<OperatorView> views = GetOperatorViewList(operators);

            page.Items = views;
			// Skip and Limit are separate find options, so offset 20 with max 10 returns the 21st
			// to 30th matches by LastModified.
			page.CurrentMax = max;
			page.CurrentOffset = offset;

			return page;
		}

        public Page<OperatorView> GetSelectedOperators(int offset, int max, string tenantId)
        {
            Page<OperatorView> page = new Page<OperatorView>();
            // By default this matches any document whose ownerType is stored as a BSON string; for
            // any tenant other than the super-administrator tenant it is narrowed to ownerType
            // equal to the tenant id.
            FilterDefinition<Operator> ownerFilter = filter.Type(d => d.ownerType, BsonType.String);
            if(!tenantId.Equals(TenantModel.SuperAdministradorTenantId)) ownerFilter = filter.Eq(d => d.ownerType, tenantId);
            // Besides the live check and the owner filter, the operator whose Description equals
            // the CMIOPERATORSYSTEM constant is excluded from both the count and the page.
            long totalCounted = _context.Operators.Find(filter.And(filter.Or(filter.Not(filter.Exists(d => d.Deleted)), filter.Eq(d => d.Deleted, false)), filter.Ne(d => d.Description, OperatorService.CMIOPERATORSYSTEM), ownerFilter)).CountDocuments();
            page.TotalItems = (int)totalCounted;

            // This page is ordered by firstName rather than LastModified.
            List<Operator> operators = _context.Operators.Find(filter.And(filter.Or(filter.Not(filter.Exists(d => d.Deleted)), filter.Eq(d => d.Deleted, false)), filter.Ne(d => d.Description, OperatorService.CMIOPERATORSYSTEM), ownerFilter)).SortBy(d => d.firstName).Limit(max).Skip(offset).ToList();
            List<OperatorView> views = GetOperatorViewList(operators);

            page.Items = views;
            page.CurrentMax = max;
            page.CurrentOffset = offset;

            return page;
        }

        /// <summary>
        /// Copies operator fields into views, taking extension from the device number, and runs one
        /// GroupModel lookup for each operator that has a GroupId, so a page of 10 grouped
        /// operators means 10 group queries.
        /// </summary>
        private static List<OperatorView> GetOperatorViewList(List<Operator> operators)
		{
			List<OperatorView> views = new List<OperatorView>();

			foreach (var op in operators)
			{
				var view = new OperatorView();
				view.Name = op.Name;
				view.firstName = op.firstName;
				view.lastName = op.lastName;
				view.Description = op.Description;
				view.Id = op.Id;
				view.extension = op.Device.Number;
				view.userId = op.userId;
                view.GroupId = op.GroupId;
                if (op.GroupId != null)
                {
                    var g = GroupModel.GetInstance().GetGroup(op.GroupId);
                    // A GroupId that no longer resolves to a group leaves GroupName unset instead
                    // of failing.
                    if (g != null)
                        view.GroupName = g.Name;
                }
				views.Add(view);
			}

			return views;
		}

		public Operator GetOperator(string id)
		{
			try
			{
				// First throws when nothing matches, and the catch turns that, or any query error,
				// into a null result.
				Operator _operator = _context.Operators.Find(filter.And(filter.Or(filter.Not(filter.Exists(d => d.Deleted)), filter.Eq(d => d.Deleted, false)), filter.Eq(d => d.id, id))).First();
				return _operator;
			}
			catch (Exception e)
			{
				return null;
			}
		}

        /// <summary>
        /// Returns null when no live operator has this id; unlike the list mapping, extension is
        /// not filled in.
        /// </summary>
        public OperatorView GetOperatorView(string id)
		{
			OperatorView operatorView = null;
            List<Operator> _items = _context.Operators.Find(filter.And(filter.Or(filter.Not(filter.Exists(d => d.Deleted)), filter.Eq(d => d.Deleted, false)), filter.Eq(d => d.id, id))).ToList();
            if (_items != null)
            {
                if (_items.Count() > 0)
                {
                    Operator _operator = _items.First();



                    operatorView = new OperatorView();
                    operatorView.Description = _operator.Description;
                    operatorView.firstName = _operator.firstName;
                    operatorView.lastName = _operator.lastName;
                    operatorView.Name = _operator.Name;
                    operatorView.Id = _operator.Id;
                    operatorView.GroupId = _operator.GroupId;
                    operatorView.userId = _operator.userId;

                    if (_operator.GroupId != null)
                    {
                        var g = GroupModel.GetInstance().GetGroup(_operator.GroupId);
                        if (g != null)
                            operatorView.GroupName = g.Name;
                    }
                }
            }

            return operatorView;
		}

        /// <summary>
        /// Same mapping as GetOperatorView but with no Deleted filter, so soft-deleted operators
        /// still resolve.
        /// </summary>
        public OperatorView GetOperatorViewForReportGetLoggedUser(string id)
        {
            OperatorView operatorView = null;
            List<Operator> _items = _context.Operators.Find(filter.Eq(d => d.id, id)).ToList();
            if (_items != null)
            {
                if (_items.Count() > 0)
                {
                    Operator _operator = _items.First();



                    operatorView = new OperatorView();
                    operatorView.Description = _operator.Description;
                    operatorView.firstName = _operator.firstName;
                    operatorView.lastName = _operator.lastName;
                    operatorView.Name = _operator.Name;
                    operatorView.Id = _operator.Id;
                    operatorView.GroupId = _operator.GroupId;
                    operatorView.userId = _operator.userId;

                    if (_operator.GroupId != null)
                    {
                        var g = GroupModel.GetInstance().GetGroup(_operator.GroupId);
                        if (g != null)
                            operatorView.GroupName = g.Name;
                    }
                }
            }

            return operatorView;
        }

        public Operator GetOperatorByUserId(string userId)
        {
            Operator _operator;

            if (userId == null) return null;
            // Matches the username field exactly but case-insensitively; with no catch, a missing
            // operator makes First throw to the caller.
            _operator = _context.Operators.Find(filter.And(filter.Or(filter.Not(filter.Exists(d => d.Deleted)), filter.Eq(d => d.Deleted, false)), filter.Regex(x => x.username, new MongoDB.Bson.BsonRegularExpression(new Regex("^" + Regex.Escape(userId) + "$", RegexOptions.IgnoreCase))))).First();

            return _operator;
        }

        /// <summary>
        /// Returns null when the username is null or no tenant has the given name; otherwise defers
        /// to the tenant-id lookup.
        /// </summary>
        public Operator GetOperatorByUsernameAndTenantName(string username, string tenantName)
        {
            if (username == null) return null;
            TenantModel ten = TenantModel.GetInstance();
            Tenant tenant = ten.GetTenantsByName(tenantName);
            if (tenant == null) return null;

            return GetOperatorByUsernameAndTenantId(username, tenant.Id);
        }

        public Operator GetOperatorByUsernameAndTenantId(string username, string tenantId)
        {
            if (username == null) return null;

            return FindOperatorByUsername(username, tenantId);
        }

        private Operator FindOperatorByUsername(string username, string tenantId)
		{
			// Matches userId, not username; for example "Ana.B" becomes ^Ana\.B$, which matches
			// "ana.b" but not "ana.bx". First throws when nothing matches.
			Operator _operator = _context.Operators.Find(filter.And(filter.Or(filter.Not(filter.Exists(d => d.Deleted)), filter.Eq(d => d.Deleted, false)),
				filter.Regex(x => x.userId, new MongoDB.Bson.BsonRegularExpression(new Regex("^" + Regex.Escape(username) + "$", RegexOptions.IgnoreCase))),
				filter.Eq(d => d.TenantId, tenantId))).First();

			return _operator;
		}

		public Operator GetOperatorByEmail(string email)
		{
			try
			{
				if (email == null) return null;
				// Exact case-insensitive email match; a null email, no match or any error gives
				// null.
				Operator _operator = _context.Operators.Find(filter.And(filter.Or(filter.Not(filter.Exists(d => d.Deleted)), filter.Eq(d => d.Deleted, false)), filter.Regex(x => x.email, new MongoDB.Bson.BsonRegularExpression(new Regex("^" + Regex.Escape(email) + "$", RegexOptions.IgnoreCase))))).First();

				return _operator;
			}
			catch
			{
				return null;
			}
		}

		public List<Operator> GetOperatorsByGroupId(string groupId)
		{
			// No Deleted filter, so soft-deleted operators in the group are returned too.
			List<Operator> _operators = _context.Operators.Find(d => d.GroupId == groupId).ToList();

			return _operators;
		}

        public List<Operator> GetOperatorsByTenantId(string tenantId)
        {
            // Also includes soft-deleted operators of the tenant.
            List<Operator> _operators = _context.Operators.Find(d => d.TenantId == tenantId).ToList();

            return _operators;
        }

		public bool ValidateOperatorUserId(string userId, string tenantId)
		{
			bool result = false;

			try
			{
				// Equality with a BSON regex value acts as a pattern match in MongoDB; a null
				// userId becomes an empty string, so ^$ matches only an empty userId. No match
				// makes First throw, which yields false.
				Operator _operator = _context.Operators.Find(filter.And(filter.Or(filter.Not(filter.Exists(d => d.Deleted)), filter.Eq(d => d.Deleted, false)), filter.Eq(d => d.userId, new BsonRegularExpression(new Regex("^" + Regex.Escape(userId ?? string.Empty) + "$", RegexOptions.IgnoreCase))), filter.Eq(d => d.TenantId, tenantId))).First();
				if (_operator != null)
					result = true;
			}
			catch
			{
				result = false;
			}

			return result;
		}

		public Operator AddOperator(Operator item, string tenantId)
		{
			// Any Id already on the item is replaced with a fresh ObjectId string, and the passed
			// object itself is changed and returned.
			item.Id = ObjectId.GenerateNewId().ToString();
			item.TenantId = tenantId;
			item.LastModified = DateTime.UtcNow;
			item.Deleted = false;
			_context.Operators.InsertOne(item);

			return item;
		}

		public bool RemoveOperator(string id, string tenantId)
		{
			Operator _operator = GetOperator(id);
			// Soft delete: the whole document is written back through UpdateOperator, which also
			// refreshes LastModified and sets the tenant.
			_operator.Deleted = true;
			bool result = UpdateOperator(id, _operator, tenantId);
			return result;
		}

		public bool UpdateOperator(string id, Operator item, string tenantId)
		{
			item.id = id;
			item.LastModified = DateTime.UtcNow;
			item.TenantId = tenantId;

			// Replaces the entire stored document, so fields missing from item are lost; with
			// upsert, an id that matches nothing inserts a new document.
			ReplaceOneResult result = _context.Operators.ReplaceOne(
				filter: g => g.Id.Equals(id),
				replacement: item,
				options: new UpdateOptions
				{
					IsUpsert = true
				}
			);

			// An upsert that inserts reports ModifiedCount 0, so this returns true only when an
			// existing document was changed.
			return result.ModifiedCount >= 1;
		}

	}
}
