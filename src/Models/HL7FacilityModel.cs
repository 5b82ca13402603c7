using ValraNix.API.Entities;
using log4net;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ValraNix.API.Services;

namespace ValraNix.API.Models
{
	/// <summary>
	/// One shared instance per process, created on the first GetInstance call; every query goes
	/// through the MongoContext it builds.
	/// </summary>
	public class HL7FacilityModel
	{
		private IMongoContext _ctx;
		private static HL7FacilityModel instance;
		private static FilterDefinitionBuilder<HL7Facility> _filter = Builders<HL7Facility>.Filter;
		private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		private HL7FacilityModel()
		{
			_ctx = new MongoContext();
		}

		public static HL7FacilityModel GetInstance()
		{
			if (instance == null)
				instance = new HL7FacilityModel();
			return instance;
		}

		/// <summary>
		/// Get all HL7 Facility list
		/// </summary>
		/// <returns></returns>
		public List<HL7Facility> GetFacilities()
		{
			// Loads every facility of every tenant into memory, with no paging or tenant filter.
			return _ctx.HL7Facility.Find(x => true).ToList();
			
		}

		/// <summary>
		/// Get Hl7 Facility using pagination
		/// </summary>
		/// <param name="offset"></param>
		/// <param name="max"></param>
		/// <param name="tenantId"></param>
		/// <returns></returns>
		public Page<HL7Facility> GetFacilities(Int32 offset, Int32 max, string tenantId)
		{
			List<HL7Facility> facilities = null;
			Page<HL7Facility> page = new Page<HL7Facility>();
			// The count uses the same tenant filter as the page, so TotalItems covers all of the
			// tenant's facilities, not just this page.
			Int64 total = _ctx.HL7Facility.Find(_filter.Eq("TenantId", tenantId)).Count();
			// The driver sends skip and limit as find options, so the server skips offset
			// documents and then returns at most max, whatever the call order. Example: offset 20
			// and max 10 give items 21 to 30.
			facilities = _ctx.HL7Facility.Find(_filter.Eq("TenantId", tenantId)).Limit(max).Skip(offset).ToList();
			page.TotalItems = (Int32)total;
			page.CurrentOffset = offset;
			page.CurrentMax = max;
			page.Items = facilities;
			return page;
		}

		/// <summary>
		/// Get Facility by Id
		/// </summary>
		/// <param name="id"></param>
		/// <returns></returns>
		public HL7Facility GetFacility(String id)
		{
			try
			{
				// First throws when nothing matches; the catch turns that, and any other query
				// error, into null.
				HL7Facility facility = _ctx.HL7Facility.Find(_filter.Eq("Id",id)).First();
				return facility;
			}
			catch
			{
				/// If we get here the item wasn't found so return an empty response
				return null;
			}
		}

		/// <summary>
		/// Get Facility by Code
		/// </summary>
		/// <param name="code"></param>
		/// <returns></returns>
		public HL7Facility GetFacilityByCode(String code)
		{
			try
			{
				// When several facilities share a HostCode, only the first is returned; no match
				// or a query error gives null.
				HL7Facility facility = _ctx.HL7Facility.Find(_filter.Eq("HostCode", code)).First();
				return facility;
			}
			catch
			{
				/// If we get here the item wasn't found so return an empty response
				return null;
			}
		}

		/// <summary>
		/// Get Facility by name
		/// </summary>
		/// <param name="name"></param>
		/// <returns></returns>
		public HL7Facility GetFacilitiesByName(String name)
		{
			try
			{
				// First facility with exactly this Name; null when there is none or on error.
				HL7Facility facility = _ctx.HL7Facility.Find(_filter.Eq("Name", name)).First();
				return facility;
			}
			catch
			{
				/// If we get here the item wasn't found so return an empty response
				return null;
			}
		}

		/// <summary>
		/// Get amount of facilities by name
		/// </summary>
		/// <param name="name"></param>
		/// <returns></returns>
		public Int32 GetAmountOfFacilitiesByName(String name)
		{
			List<HL7Facility> facilities = null;
			try
			{
				// The Name match is exact. A result of -1 means the query failed, and 0 means no
				// facility has this name.
				facilities = _ctx.HL7Facility.Find(_filter.Eq("Name", name)).ToList();				
			}
			catch
			{
				return -1;
			}
			return facilities.Count;
		}

		/// <summary>
		/// Add new facility
		/// </summary>
		/// <param name="item"></param>
		/// <returns></returns>
		public HL7Facility AddFacility(HL7Facility item, string tenantId)
		{
			// A fresh ObjectId string is always assigned, so any Id on the incoming item is
			// overwritten. TenantId and LastModified are also set here.
			item.Id = MongoDB.Bson.ObjectId.GenerateNewId().ToString();
			item.TenantId = tenantId;
			item.LastModified = DateTime.UtcNow;
			/// Save the item.
			_ctx.HL7Facility.InsertOne(item);
			return item;
		}

		/// <summary>
		/// Remove a Facility
		/// </summary>
		/// <param name="id"></param>
		/// <returns></returns>
		public Boolean RemoveFacility(String id)
		{
			/// Delete it from the DB.
			FilterDefinition<HL7Facility> filter = _filter.Eq("_id", id);
			DeleteResult result = _ctx.HL7Facility.DeleteOne(filter);
			// True only when a document was actually deleted; an unknown id gives false.
			return result.DeletedCount == 1;
		}

		/// <summary>
		/// Update an Existing Item
		/// </summary>
		/// <param name="id"></param>
		/// <param name="item"></param>
		/// <returns></returns>
		public Boolean UpdateFacility(String id, HL7Facility item)
		{
			
			try
			{
				/// Attempt to update the item
				item.LastModified = DateTime.UtcNow;
				// With IsUpsert, a missing id inserts item instead. The result is not inspected,
				// so true only means the driver did not throw.
				var replaceResult = _ctx.HL7Facility.ReplaceOne(
					x => x.Id.Equals(id),
					item,
					new UpdateOptions() { IsUpsert = true });
				return true;
			}
			catch (Exception ex)
			{
				_logger.Error("UpdateFacility: " + ex);
				return false;
			}
		}

		/// <summary>
		/// Determine whether or not the given Facility name already exists in the database
		/// </summary>
		/// <param name="name"></param>
		/// <returns></returns>
		public Boolean ValidateFacilityName(String name)
		{
			try
			{
				// True when at least one facility already has exactly this name.
				HL7Facility item = _ctx.HL7Facility
						.Find(_filter.Eq("Name", name))
						.First();
				if (item != null)
					return true;
				return false;
			}
			catch
			{
				//If we get here the item wasn't found
				return false;
			}
		}

		/// <summary>
		/// Seach HL7Facility with string
		/// </summary>
		/// <param name="query"></param>
		/// <returns></returns>
		/// <param name="offset"></param>
		/// <param name="max"></param>
		public Page<HL7Facility> Search(string query, Int32 offset, Int32 max)
		{
			Int64 count = 0;
			List<HL7Facility> facilities = null;
			Page<HL7Facility> page = new Page<HL7Facility>();
			// query is passed by ref, so the tuned-up text can replace the caller's variable. The
			// returned Regex is applied to both Name and HostCode.
			var regex = SearchService.TuneUpSearchString(ref query);

			// The count repeats the page's filter, so TotalItems counts every match and not only
			// this page.
			count =  _ctx.HL7Facility.Find(
				_filter.And(
					_filter.Or(
						_filter.Regex("Name", regex),
						_filter.Regex("HostCode", regex)
						)
					)
				).Count();
			facilities = _ctx.HL7Facility.Find(
				_filter.And(_filter.Or(
					_filter.Regex("Name", regex),
					_filter.Regex("HostCode", regex))
					)
				).Limit(max).Skip(offset).ToList();

			page.TotalItems = (Int32)count;
			page.Items = facilities;
			return page;
		}

		/// <summary>
		/// Seach HL7Facility with string without pagination
		/// </summary>
		/// <param name="query"></param>
		/// <returns></returns>
		public List<HL7Facility> SearchNoPage(string query)
		{
			Int64 count = 0;
			List<HL7Facility> facilities = null;
			var regex = SearchService.TuneUpSearchString(ref query);

			count = _ctx.HL7Facility.Find(
				_filter.And(
					_filter.Or(
						_filter.Regex("Name", regex),
						_filter.Regex("HostCode", regex)
						)
					)
				).Count();
			facilities = _ctx.HL7Facility.Find(
				_filter.And(_filter.Or(
					_filter.Regex("Name", regex),
					_filter.Regex("HostCode", regex))
					)
				).ToList();
			return facilities;
		}
	}
}
