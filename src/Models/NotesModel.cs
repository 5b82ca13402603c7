/*
 * Reads and writes Note documents in a MongoDB collection through one shared NotesModel, obtained
 * from GetInstance, which creates its MongoContext once. Queries split notes into two kinds:
 * private notes, matched by operator or owner with IsPublic false, and public notes, matched by
 * group with IsPublic true. Combined lookups fetch the private list first and append the public
 * list. On insert a new ObjectId string is assigned, updates copy selected fields onto the stored
 * note, and deletes run only when the caller's operator id equals the note's owner id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ValraNix.API.Entities;
using MongoDB.Bson;
using Microsoft.AspNetCore.Mvc;
using MongoDB.Driver;

namespace ValraNix.API.Models
{
    public class NotesModel
    {
        /// <summary>
        /// Created lazily by GetInstance; with the constructor private, every caller shares this
        /// one instance and its context.
        /// </summary>
        private static NotesModel _instance = null;
        /// <summary>
        /// The filters below name fields by string, so those strings must match the stored field
        /// names.
        /// </summary>
        private static FilterDefinitionBuilder<Note> filterBuilder = Builders<Note>.Filter;

        IMongoContext _context;

        private NotesModel()
        {
            _context = new MongoContext();
        }

        public static NotesModel GetInstance()
        {
            if (_instance == null)
            {
                _instance = new NotesModel();
            }

            return _instance;
        }


        public IList<Note> GetNotes()
        {
            // The always-true predicate matches every document, so this returns the whole
            // collection.
            var filter = Builders<Note>.Filter.Where(e => true);
            return _context.Notes.Find(filter).ToList();
        }

        public IList<Note> GetNotes(string operatorId, string groupId)
        {
            // Private notes come first, followed by the group's public notes; the opposite
            // IsPublic conditions keep any note from appearing in both lists.
            var notes = GetPrivateNotes(operatorId);
            notes.AddRange(GetPublicNotes(groupId));
            return notes;
        }

        public IList<Note> GetNotes(string noteType, string number, string operatorId, string groupId)
        {
            var notes = GetPrivateNotesByNoteTypeAndNumber(operatorId, noteType, number);
            notes.AddRange(GetPublicNotesByNoteTypeAndNumber(groupId, noteType, number));
            return notes;
        }

        /// <summary>
        /// All four conditions must hold; for example, operator "a", type "t" and number "5" match
        /// only that operator's private notes of type "t" with number "5".
        /// </summary>
        private List<Note> GetPrivateNotesByNoteTypeAndNumber(string operatorId, string noteType, string number)
        {
            var filters = filterBuilder.Eq("OperatorId", operatorId)
                & filterBuilder.Eq("IsPublic", false)
                & filterBuilder.Eq("NoteType", noteType)
                & filterBuilder.Eq("Number", number);
            return _context.Notes.Find(filters).ToList();
        }

        public IList<Note> GetPublicNotesByNoteTypeAndNumber(string groupId, string noteType, string number)
        {
            var filters = filterBuilder.Eq("GroupId", groupId)
                & filterBuilder.Eq("IsPublic", true)
                & filterBuilder.Eq("NoteType", noteType)
                & filterBuilder.Eq("Number", number);
            // Wrapping the combined filter in And with a single argument matches the same
            // documents as passing it directly.
            return _context.Notes.Find(filterBuilder.And(filters)).ToList();
        }

        /// <summary>
        /// Uses the same private-then-public merge, filtered by note type only, with no number
        /// condition.
        /// </summary>
        public IList<Note> GetNotes(string noteType, string operatorId, string groupId)
        {
            var notes = GetPrivateNotesByNoteTypeAndListOfNumber(operatorId, noteType);
            notes.AddRange(GetPublicNotesByNoteTypeAndListOfNumber(groupId, noteType));
            return notes;
        }

        private List<Note> GetPrivateNotesByNoteTypeAndListOfNumber(string operatorId, string noteType)
        {
            var filters = filterBuilder.Eq("OperatorId", operatorId)
                & filterBuilder.Eq("IsPublic", false)
                & filterBuilder.Eq("NoteType", noteType);
            return _context.Notes.Find(filters).ToList();
        }

        public IList<Note> GetPublicNotesByNoteTypeAndListOfNumber(string groupId, string noteType)
        {
            var filters = filterBuilder.Eq("GroupId", groupId)
                & filterBuilder.Eq("IsPublic", true)
                & filterBuilder.Eq("NoteType", noteType);
            return _context.Notes.Find(filterBuilder.And(filters)).ToList();
        }

        /// <summary>
        /// Loads both lists for the operator and group, then searches them in memory for the id.
        /// Returns null when the id is absent or when any exception occurs during loading.
        /// </summary>
        public Note GetNote(string operatorId, string groupId, string noteId)
        {
            try
            {
                var notes = GetPrivateNotes(operatorId);
                notes.AddRange(GetPublicNotes(groupId));
                if(notes.Count(e => e.Id == noteId) > 0)
                {
                    return notes.First(e => e.Id == noteId);
                }
            }
            catch(Exception)
            {

            }
            return null;
        }

        /// <summary>
        /// Private notes here are matched on NoteOwnerId, while the type-filtered lookups match on
        /// OperatorId.
        /// </summary>
        private List<Note> GetPrivateNotes(string operatorId)
        {
            return _context.Notes.Find(filterBuilder.Eq("NoteOwnerId", operatorId) & filterBuilder.Eq("IsPublic", false)).ToList();
        }

        public IList<Note> GetPublicNotes(string groupId)
        {
            return _context.Notes.Find(filterBuilder.Eq("GroupId", groupId) & filterBuilder.Eq("IsPublic", true)).ToList();
        }


        /// <summary>
        /// Replaces any id already on the note with a new ObjectId string before inserting, and
        /// returns the same object with that id set.
        /// </summary>
        public Note AddNote(Note note)
        {
            note.Id = ObjectId.GenerateNewId().ToString();
            _context.Notes.InsertOne(note);
            return note;
        }

        public bool UpdateNote(string noteId, Note note)
        {
            // First throws when no note has this id, so the replace below runs only for an
            // existing note.
            var e = _context.Notes.Find(Builders<Note>.Filter.Eq("Id", noteId)).First();
            // Only these fields are copied; other stored fields, such as NoteOwnerId, GroupId,
            // NoteType and Number, keep their stored values.
            e.Content = note.Content;
            e.OperatorId = note.OperatorId;
            e.OperatorFirstName = note.OperatorFirstName;
            e.TenantId = note.TenantId;
            e.IsPublic = note.IsPublic;
            e.LastModified = note.LastModified;
            e.OperatorLastName = note.OperatorLastName;

           var result =  _context.Notes.ReplaceOne(x => x.Id.Equals(noteId), e, new UpdateOptions { IsUpsert = true }, default(CancellationToken));
            // ModifiedCount is zero when the replacement equals the stored document, so an update
            // that changes nothing returns false.
            return result.ModifiedCount >= 1;
        }

        /// <summary>
        /// Each id is looked up and deleted only when OperatorId equals the note's NoteOwnerId;
        /// missing ids and other owners' notes are skipped. The count rises once per delete issued,
        /// so three ids with one missing and one owned by someone else give 1.
        /// </summary>
        public int RemoveNotes(IList<string> idList, string OperatorId)
        {
            var count = 0;
            foreach(var noteId in idList)
            {
                Note note = _context.Notes.Find(Builders<Note>.Filter.Eq("Id", noteId)).FirstOrDefault();
                if(note != null)
                {
                    if(OperatorId == note.NoteOwnerId)
                    {
                        var result = _context.Notes.DeleteOne(filterBuilder.Eq("Id", noteId));
                        count++;
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Returns 1 when the note exists and belongs to operatorId, otherwise 0.
        /// </summary>
        public int RemoveNote(string operatorId, string noteId)
        {
            var count = 0;
            Note note = _context.Notes.Find(Builders<Note>.Filter.Eq("Id", noteId)).FirstOrDefault();
            if(note != null && operatorId == note.NoteOwnerId)
            {
                var result = _context.Notes.DeleteOne(filterBuilder.Eq("Id", noteId));
                count++;
            }

            return count;
        }

        internal void AddNotes(IList<Note> notes)
        {
            foreach(var note in notes)
            {
                // Notes that already carry an id are skipped; only new ones go through AddNote,
                // which assigns the id.
                if(string.IsNullOrEmpty(note.Id))
                {
                    GetInstance().AddNote(note);
                }
            }
        }

        private void GetNoteByEntity(IList<Note> originalNotes, string entity)
        {
            var notes = _context.Notes.Find(filterBuilder.And(filterBuilder.Eq("Entity", entity))).ToList();
        }
    }
}
