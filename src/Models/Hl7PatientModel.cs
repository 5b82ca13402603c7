/*
 * Keeps the HL7Patient Mongo collection in step with incoming HL7 feed messages.
 * UpdatePatientBasedOnFeedandLogFeed builds a patient from the feed and looks up any stored record
 * by external id. It then records the raw feed through HL7FeedLogModel and chooses Add, Update or
 * Remove from the message type code. For some codes it also checks the sending facility and
 * whether the target facility is in the HL7FacilityModel list. Lookups return null when nothing
 * matches, and the class is reached through one lazily created shared instance.
 */
using ValraNix.API.Entities;
using log4net;
using MongoDB.Bson;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MongoDB.Driver;

namespace ValraNix.API.Models
{
    public class Hl7PatientModel
    {

        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private IMongoContext _context;
        private static Hl7PatientModel instance = null;
        /// <summary>
        /// One shared filter builder serves the ExternalId query and the facility/room/bed query.
        /// </summary>
        private static FilterDefinitionBuilder<HL7Patient> Builder = Builders<HL7Patient>.Filter;

        private Hl7PatientModel()
        {
            _context = new MongoContext();
        }

        public static Hl7PatientModel GetInstance()
        {
            if (instance == null)
            {
                instance = new Hl7PatientModel();
            }
            return instance;
        }

        /// <summary>
        /// Returns true only when the chosen write reports success. Unknown type codes, unmet
        /// branch conditions and any exception all give false.
        /// </summary>
        public bool UpdatePatientBasedOnFeedandLogFeed(HL7Feed feedInfo)
        {
            try
            {
                // CreateAt and UpdatedAt both take the current UTC time. Update replaces the whole
                // document, so it also overwrites the stored creation time.
                var patient = new HL7Patient
                {
                    ExternalId = feedInfo.id,
                    FacilityCode = feedInfo.facility,
                    FirstName = feedInfo.firstName,
                    LastName = feedInfo.lastName,
                    Bed = feedInfo.bed,
                    RoomNumber = feedInfo.room,
                    Hospital = feedInfo.hospital,
                    CreateAt = DateTime.UtcNow,
                    UpdatedAt = DateTime.UtcNow
                };

                // This lookup runs before any write so that the switch can compare the stored
                // FacilityCode with fromFacility. Null means no record has this external id.
                var savedPatient = GetPatientByExternalId(patient.ExternalId);
                // The feed is logged on every call before the type is examined, even when the call
                // ends in false.
                LogData(feedInfo);
                var fromFacilityCode = feedInfo.fromFacility;
                var facilityCode = feedInfo.facility;
                var facilities = HL7FacilityModel.GetInstance().GetFacilities();
                var facility = HL7FacilityModel.GetInstance().GetFacilityByCode(facilityCode);
                var messageType = feedInfo.type;

                switch (messageType)
                {
                    // These codes insert without checking savedPatient for an existing record.
                    case "A01":
                    case "A13":
                        patient = Add(patient);
                        return patient != null;

                    // When a stored record's facility equals fromFacility, it is removed if the
                    // target facility is not in the list and replaced if it is. With no stored
                    // record, the patient is inserted. Example: stored "X", fromFacility "X",
                    // target not listed gives Remove. A stored record from a different facility
                    // falls through to false.
                    case "A02":
                    case "A06":
                        if (savedPatient != null && fromFacilityCode == savedPatient.FacilityCode && !facilities.Contains(facility))
                        {
                            return Remove(savedPatient.ExternalId);
                        }

                        if (savedPatient != null && fromFacilityCode == savedPatient.FacilityCode && facilities.Contains(facility))
                        {
                            return Update(patient);
                        }

                        if (savedPatient == null)
                        {
                            patient = Add(patient);
                            return patient != null;
                        }

                        return false;

                    case "A03":
                    case "A07":
                        // savedPatient was found by this same ExternalId, so the comparison holds
                        // whenever it is non-null and the branch removes any stored record.
                        if (savedPatient != null && savedPatient.ExternalId == patient.ExternalId)
                        {
                            return Remove(patient.ExternalId);
                        }
                        return false;

                    case "A08":
                        if (savedPatient != null && savedPatient.ExternalId == patient.ExternalId)
                        {
                            return Update(patient);
                        }
                        return false;

                    // This code follows the same three-way facility rule as the A02/A06 branch.
                    case "A12":
                        if (savedPatient != null && fromFacilityCode == savedPatient.FacilityCode && !facilities.Contains(facility))
                        {
                            return Remove(savedPatient.ExternalId);
                        }

                        if (savedPatient != null && fromFacilityCode == savedPatient.FacilityCode && facilities.Contains(facility))
                        {
                            return Update(patient);
                        }

                        if (savedPatient == null)
                        {
                            patient = Add(patient);
                            return patient != null;
                        }
                        return false;

                    case "A11":
                        if (savedPatient != null && savedPatient.ExternalId == patient.ExternalId)
                        {
                            return Remove(patient.ExternalId);
                        }
                        return false;

                    default:
                        return false;
                }

            }
            catch (Exception ex)
            {
              // The exception is logged and swallowed, so callers only ever see false.
              log.Error("HL7Feeds-PatientModel  => " + ex);
              return false;
            }

        }

        public List<HL7Patient> GetPatients()
        {
            var coll = _context.HL7Patient;
            // The always-true filter returns every stored patient.
            return coll.Find(x => true).ToList();
        }

        public HL7Patient FindPatientByFacilityRoomBed(string facilityCode, string room, string bed)
        {
            try
            {
                // All three fields must match exactly. First throws when nothing matches, and the
                // catch turns that into null.
                var filter = Builder.And(Builder.Eq("FacilityCode", facilityCode), Builder.Eq("RoomNumber", room), Builder.Eq("Bed", bed));
                return _context.HL7Patient.Find(filter).First();
            }
            catch
            {
                return null;
            }

        }

        /// <summary>
        /// Returns true when the log insert succeeds, or when it fails only with a write-concern
        /// exception. Any other exception gives false. The feed-handling method ignores this
        /// result.
        /// </summary>
        private bool LogData(HL7Feed feed)
        {
            try
            {
                // timestamp holds local-time ticks, while patient times are UTC. The whole feed is
                // kept as JSON in feedJson.
                var feedLog = new HL7FeedLog { timestamp = DateTime.Now.Ticks, pid = feed.id, facility = feed.facility, type = feed.type, feedJson = JsonConvert.SerializeObject(feed) };
                try
                {
                    var newLog = HL7FeedLogModel.GetInstance().Add(feedLog);
                    return newLog != null;
                }
                catch (MongoWriteConcernException ex)
                {
                    log.Error("HL7--Feeds- CatchAndIgnoreMongoWriteConcernException  => " + ex);
                }
                return true;
            }
            catch (Exception ex)
            {
                log.Error("HL7--Feeds-  => ", ex);
            }
            return false;
        }

        /// <summary>
        /// Returns true when no patient holds that facility/room/bed or the holder has an empty
        /// ExternalId. Returns false when the spot is taken or an error occurs.
        /// </summary>
        private bool FindResultByAccountNumber(string facilityCode, string room, string bed)
        {
            try
            {
                var existResult = FindPatientByFacilityRoomBed(facilityCode, room, bed);
                if (existResult == null || string.IsNullOrEmpty(existResult.ExternalId))
                {
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                log.Error("HL7Feeds-PatientModel-FindResultByAccountNumber  => " + ex);
                return false;
            }
        }

        public HL7Patient GetPatientByExternalId(string externalId)
        {
            try
            {
                var filter = Builder.Eq("ExternalId", externalId);
                // First throws on no match. The bare catch maps that and any other failure to
                // null, so callers cannot tell a missing record from a query error.
                return _context.HL7Patient.Find(filter).First();
            }
            catch
            {
                return null;
            }

        }

        public bool Update(HL7Patient patient)
        {
            ReplaceOneResult actionResult;
            try
            {
                // The stored Id is copied onto the incoming patient so that ReplaceOne swaps the
                // whole document under the same key.
                var savedPatient = GetPatientByExternalId(patient.ExternalId);
                if (savedPatient != null)
                    patient.Id = savedPatient.Id;

                actionResult = _context.HL7Patient
                    .ReplaceOne(n => n.Id.Equals(savedPatient.Id), patient, new UpdateOptions { IsUpsert = true });
            }
            catch (Exception)
            {
                return false;
            }
            // ModifiedCount counts only real changes. A replacement with identical content, or an
            // upsert that inserts, yields false.
            return actionResult.ModifiedCount >= 1;
        }

        public HL7Patient Add(HL7Patient patient)
        {
            // No existence check is made. A new ObjectId string is assigned and the same object is
            // returned after InsertOne.
            patient.Id = ObjectId.GenerateNewId().ToString();
            _context.HL7Patient.InsertOne(patient);
            return patient;
        }

        public bool Remove(string externalId)
        {
            var filter = Builder.Eq("ExternalId", externalId);
            var actionResult = _context.HL7Patient.DeleteOne(filter);
            // Returns true only when one document matched and was deleted. An unknown id gives
            // false.
            return actionResult.DeletedCount == 1;
        }
    }
}
