/*
 * Serves the api/notes endpoints for reading, creating, updating and deleting notes. Each action
 * first resolves the caller's operator record by passing the token's LoginId to
 * OperatorModel.GetOperatorByEmail, then hands storage work to the NotesModel singleton. Reads
 * that take operatorId and groupId in the route require both to match the caller, while deletes
 * compare only the id and report a count of 0 on a mismatch. After a write, a message goes through
 * the injected ShareNoteHub context to the SignalR group named by a group id, so clients in that
 * group can refetch. Exceptions caught in try blocks are logged and mostly mapped to BadRequest.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using ValraNix.API.Models;
using ValraNix.API.Entities;
using System.Collections;
using log4net;
using Microsoft.AspNetCore.SignalR;
using ValraNix.API.Socket;

/*
 * 일지 CRUD Controller
 * 클라이언트 요청유형 : Get / Post / Put / Delete
 * route path = "/api/notes"
*/

namespace ValraNix.API.Controllers
{
    [Route("api/notes")]
    public class NotesController : BaseController
    {
        /// <summary>
        /// The logger is named after the declaring type, found by reflection, so log4net settings
        /// can target this controller by its full type name.
        /// </summary>
        static readonly ILog logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Injected by dependency injection, this context lets the controller push to hub groups
        /// from outside the hub itself.
        /// </summary>
        private readonly IHubContext<ShareNoteHub> _shareNoteHub;

        public NotesController(IHubContext<ShareNoteHub> hubContext)
        {
            _shareNoteHub = hubContext;
        }

        /// <summary>
        /// 메모리스트를 조회한다
        /// </summary>
        /// <param name="operatorId">운영자아이디</param>
        /// <param name="groupId">그룹아이디</param>
        /// <returns></returns>
        [HttpGet("{operatorId}/{groupId}")]
        public IActionResult GetNotes(string operatorId, string groupId)
        {
            // Stays null unless the model call succeeds; every failure path returns BadRequest
            // before reaching Ok.
            IList<Note> notes = null;

            try
            {
                // If the lookup yields null, reading Id on the next line throws, and the catch
                // turns that into BadRequest.
                Operator requestOperator = OperatorModel.GetInstance().GetOperatorByEmail(GetTokenFromHeader().LoginId);
                // Both values must match, so an operator can list only their own notes in their
                // own group; for example, a request for "op1/g2" from an operator whose group is
                // "g1" gets BadRequest.
                if (requestOperator.Id != operatorId || requestOperator.GroupId != groupId)
                {
                    return BadRequest("해당 운영자 메모를 찾을 수 없습니다.");
                }
                notes = NotesModel.GetInstance().GetNotes(operatorId, groupId);
            }catch (Exception ex)
            {
                logger.Error("해당 옵저버:" + operatorId + "그룹:" + groupId + ex);
                return BadRequest("해당 운영자 메모를 찾을 수 없습니다.");
            }

            return Ok(notes);
        }

        /// <summary>
        /// 알림 - 클릭에 의한 페이징
        /// </summary>
        /// <param name="noteType"></param>
        /// <param name="numberMap"></param>
        /// <returns></returns>
        [HttpPost("{noteType}")]
        public IActionResult GetNotesByNoteTypeAndNumber(string noteType, [FromBody] Dictionary<string, string> numberMap)
        {
            Token tokenInfo = GetTokenFromHeader();
            IList<Note> notes = null;

            // Starting these as empty strings lets the catch block build its log line even when
            // the failure happens before they are assigned.
            string requestOperatorId = "";
            string requestOperatorGroup = "";
            string offsetLastUpdateDttm = "";

            try
            {
                Operator requestOperator = OperatorModel.GetInstance().GetOperatorByEmail(tokenInfo.LoginId);

                requestOperatorId = requestOperator.Id;
                requestOperatorGroup = requestOperator.GroupId;

                // A body without an "offset" key makes the indexer throw KeyNotFoundException, and
                // a missing body throws on access; both end in BadRequest.
                offsetLastUpdateDttm = numberMap["offset"];

                // The four-argument overload takes the offset as a cursor, scoped to the caller's
                // own id and group from the operator record rather than from the route.
                notes = NotesModel.GetInstance().GetNotes(noteType, offsetLastUpdateDttm, requestOperatorId, requestOperatorGroup);


            }catch (Exception ex)
            {
                logger.Error("notetype:" + noteType + "id:" + offsetLastUpdateDttm + " 운영자Id:" + requestOperatorId + " 그룹:" + requestOperatorGroup + " " + ex);
                return BadRequest("알림을 조회하는 도중 오류 발생");
            }

            return Ok(notes);
        }

        /// <summary>
        /// 알림 - 기본 주기적인 페이징(30초)
        /// </summary>
        /// <param name="noteType"></param>
        /// <returns></returns>
        [HttpGet("{noteType}")]
        public IActionResult GetNotesByNoteType(string noteType)
        {
            Token tokenInfo = GetTokenFromHeader();
            IList<Note> notes = null;

            string requestOperatorId = "";
            string requestOperatorGroup = "";

            try
            {
                Operator requestOperator = OperatorModel.GetInstance().GetOperatorByEmail(tokenInfo.LoginId);

                requestOperatorId = requestOperator.Id;
                requestOperatorGroup = requestOperator.GroupId;

                // The three-argument overload has no cursor and uses the same id-and-group scope
                // as the click-paging POST.
                notes = NotesModel.GetInstance().GetNotes(noteType, requestOperatorId, requestOperatorGroup);

            }
            catch (Exception ex)
            {
                logger.Error("noteType" + noteType + " 운영자Id:" + requestOperatorId + " 그룹:" + requestOperatorGroup + " " + ex);
                return BadRequest("알림을 조회하는 도중 오류 발생");
            }

            return Ok(notes);
        }

        /// <summary>
        /// 알림 - 페이지 들어갔을 때 1페이지의 리스트를 재요청
        /// </summary>
        /// <param name="noteType"></param>
        /// <param name="numbersMap"></param>
        /// <returns></returns>
        [HttpPost("{noteType}/list")]
        public IActionResult GetNotesByNoteTypeAndListNumber(string noteType, [FromBody] Dictionary<string, List<string>> numbersMap)
        {
            Token tokenInfo = GetTokenFromHeader();
            IList<Note> notes = null;

            string requestOperatorId = "";
            string requestOperatorGroup = "";
            List<string> paramIdsNotExist = null;

            try
            {
                Operator requestOperator = OperatorModel.GetInstance().GetOperatorByEmail(tokenInfo.LoginId);

                // A body without the "paramIdsNotExist" key makes this indexer throw, which the
                // catch turns into BadRequest.
                paramIdsNotExist = numbersMap["paramIdsNotExist"];

                // This runs the same query as the periodic GET, scoped by the resolved operator's
                // own id and group.
                notes = NotesModel.GetInstance().GetNotes(noteType, requestOperator.Id, requestOperator.GroupId);

            }catch (Exception ex)
            {
                logger.Error("noteType" + noteType + " 운영자Id:" + requestOperatorId + "그룹:" + requestOperatorGroup + " " + ex);
                return BadRequest("알림을 조회하는 도중 오류 발생");
            }

            return Ok(notes);
        }

        /// <summary>
        /// 메모 상세보기
        /// </summary>
        /// <param name="operatorId">운영자아이디</param>
        /// <param name="groupId">그룹아이디</param>
        /// <param name="noteId">메모아이디</param>
        /// <returns></returns>
        [HttpGet("{operatorId}/{groupId}/{noteId}")]
        public IActionResult GetNoteByNoteId(string operatorId, string groupId, string noteId)
        {
            Note note = null;

            try
            {
                Operator requestOperator = OperatorModel.GetInstance().GetOperatorByEmail(GetTokenFromHeader().LoginId);
                // This is the same ownership check as the list read: a mismatch on either the id
                // or the group ends the request before any note lookup.
                if (requestOperator.Id != operatorId || requestOperator.GroupId != groupId)
                {
                    return BadRequest("해당 운영자 메모를 찾을 수 없습니다.");
                }
                note = NotesModel.GetInstance().GetNote(operatorId, groupId, noteId);
            }catch (Exception ex)
            {
                logger.Error("해당 옵져버:" + operatorId + "그룹:" + groupId + "노트아이디:" + noteId + " " + ex);
                return BadRequest("해당 운영자 메모를 찾을 수 없습니다.");
            }
            
            return Ok(note);
        }

        /// <summary>
        /// Behaves the same as GetNoteByNoteId, with the same check and lookup, but is reached
        /// under the extra "getnote" path segment.
        /// </summary>
        [HttpGet("getnote/{operatorId}/{groupId}/{noteId}")]
        public IActionResult GetNote(string operatorId, string groupId, string noteId)
        {
            Note note = null;

            try
            {
                Operator requestOperator = OperatorModel.GetInstance().GetOperatorByEmail(GetTokenFromHeader().LoginId);
                if (requestOperator.Id != operatorId || requestOperator.GroupId != groupId)
                {
                    return BadRequest("해당 운영자 메모를 찾을 수 없습니다.");
                }
                note = NotesModel.GetInstance().GetNote(operatorId, groupId, noteId);
            }
            catch (Exception ex)
            {
                logger.Error("해당 옵져버:" + operatorId + "그룹:" + groupId + "노트아이디:" + noteId + " " + ex);
                return BadRequest("해당 운영자 메모를 찾을 수 없습니다.");
            }
            return Ok(note);
        }

        /// <summary>
        /// 메모 생성 : 그룹 노트등록
        /// </summary>
        /// <param name="note"></param>
        /// <returns></returns>
        [HttpPost]
        public IActionResult PostNote([FromBody]Note note)
        {
            Note addedNote = null;
            Token tokenInfo = GetTokenFromHeader();

            // This lookup runs before the try block, so an exception here propagates instead of
            // becoming the BadRequest below.
            Operator requestOperator = OperatorModel.GetInstance().GetOperatorByEmail(tokenInfo.LoginId);

            /**
             * 1)최초등록시에는 NoteOwnerFirstName, 2)NoteOwnerLastName가 String으로 들어오지 않고 누락되어 넘어옴. 
            * 이로 인해 OperatorFirstName, OperatorLastName, NoteOwnerFirstName, NoteOwnerLastName 값이 DB상에 null로 업데이트 되어 상세 api 조회시 에러발생 되는 문제가 있음.
             * 이에 대한 방어로직 추가
             * */
            if (note.NoteOwnerFirstName == null)
            {
                // Only NoteOwnerFirstName is tested; when it is null, all four name fields are
                // overwritten with the caller's names, even if the last names were supplied.
                note.NoteOwnerFirstName = requestOperator.firstName;
                note.NoteOwnerLastName = requestOperator.lastName;
                note.OperatorFirstName = requestOperator.firstName;
                note.OperatorLastName = requestOperator.lastName;
            }

            try
            {
                    addedNote = NotesModel.GetInstance().AddNote(note);
                    // The payload joins operator, group and note id with slashes, for example
                    // "op1/g1/n7", and all three come from the request body note.
                    _shareNoteHub.Clients.Group(note.GroupId).SendAsync("PostNote", note.OperatorId + "/" + note.GroupId + "/" + note.Id);

            }catch (Exception ex)
            {
                logger.Error("해당 옵져버:" + note.OperatorId + "그룹:" + note.GroupId + "노트아이디:" + note.Id + "값을 Insert하는 도중 예외발생" + ex);
                return BadRequest("편지를 사라지게 하는 도중 오류가 발생");
            }

            return Ok(addedNote);
        }

        [HttpPost("list/{groupId}")]
        public IActionResult PostNotesList([FromBody]IList<Note> noteList, string groupId)
        {
            IActionResult result;

            try
            {
                // Notes are inserted as given, with no name filling or operator check.
                NotesModel.GetInstance().AddNotes(noteList);
                // The target group comes from the route rather than from the notes, and the
                // payload is the constant "PostNotes".
                _shareNoteHub.Clients.Group(groupId).SendAsync("PostNotes", "PostNotes");
                result = Ok();
            }
            catch (Exception ex)
            {
                logger.Error("메모리스트를 받아 운영자"+ " " + "그룹:" + groupId + "Insert하는 도중 예외발생" + ex);
                // On failure the response is status 304 with no body, and the exception is only
                // logged.
                result = StatusCode(304);
            }

            return result;
        }

        /// <summary>
        /// 메모 수정
        /// </summary>
        /// <param name="id">그룹아이디</param>
        /// <param name="note">메모객체</param>
        /// <returns></returns>
        [HttpPut("{id}")]
        public IActionResult UpdateNotes(string id, [FromBody]Note note)
        {
            Token tokenInfo = GetTokenFromHeader();

            Operator requestOperator = OperatorModel.GetInstance().GetOperatorByEmail(tokenInfo.LoginId);

            // Only the operator name fields are filled here; the owner name fields are left as the
            // client sent them.
            if (note.OperatorFirstName == null)
            {
                note.OperatorFirstName = requestOperator.firstName;
                note.OperatorLastName = requestOperator.lastName;
            }

            // The flag stays false unless UpdateNote returns true; if the model throws, the catch
            // only logs, and the response is still 200 carrying false.
            bool isUpdate = false;

            try
            {
                isUpdate = NotesModel.GetInstance().UpdateNote(id, note);
                
                // The broadcast is sent whether UpdateNote returned true or false, as long as the
                // update call did not throw.
                _shareNoteHub.Clients.Group(note.GroupId).SendAsync("PutNote", note.OperatorId + "/" + note.GroupId + "/" + note.Id);
            }
            catch (Exception ex)
            {
                logger.Error("해당 옵져버 운영자 " + note.OperatorId + "그룹:" + note.GroupId + "노트아이디:" + note.Id + "값을 업데이트하는 도중 예외발생" + ex);
            }

            return Ok(isUpdate);
        }

        /// <summary>
        /// 메모 리스트 삭제
        /// </summary>
        /// <param name="idList">메모리스트</param>
        /// <param name="OperatorId">메모운영자</param>
        /// <returns></returns>
        [HttpDelete("deletenotes")]
        public IActionResult DeleteNotes([FromBody] IList<string> idList, string OperatorId, string groupId)
        {
            // The token lookup runs outside any try block, so its failures are not logged here.
            Operator requestOperator = OperatorModel.GetInstance().GetOperatorByEmail(GetTokenFromHeader().LoginId);
            // Only the operator id is compared; on a mismatch no removal is attempted and the
            // count is 0. The groupId query value is used only as the broadcast target.
            int totalCount = requestOperator.Id == OperatorId ? NotesModel.GetInstance().RemoveNotes(idList, OperatorId) : 0;
            // This message goes out after every call, including when the count is 0, and carries
            // just the operator id.
            _shareNoteHub.Clients.Group(groupId).SendAsync("DeleteNotesList", OperatorId);
            return Ok(totalCount);
        }

        [HttpDelete("deletenote/{operatorId}/{groupId}/{noteId}")]
        public IActionResult DeleteNote(string operatorId, string groupId, string noteId)
        {
            Operator requestOperator = OperatorModel.GetInstance().GetOperatorByEmail(GetTokenFromHeader().LoginId);
            // RemoveNote receives only operatorId and noteId; groupId serves only as the broadcast
            // target and as part of the payload.
            int totalCount = requestOperator.Id == operatorId ? NotesModel.GetInstance().RemoveNote(operatorId, noteId) : 0;
            // Clients are notified only when exactly one note was removed, so a mismatched
            // operator or an unknown note id sends nothing.
            if (totalCount == 1)
            {
                _shareNoteHub.Clients.Group(groupId).SendAsync("DeleteNotes", operatorId + "/" + groupId + "/" + noteId);
            }
            
            return Ok(totalCount);
        }

        /// <summary>
        /// 메모 삭제
        /// </summary>
        /// <param name="operatorId"></param>
        /// <param name="groupId"></param>
        /// <param name="noteId"></param>
        /// <returns></returns>
        [HttpDelete("{operatorId}/{groupId}/{noteId}")]
        public IActionResult DeleteNoteByNoteId(string operatorId, string groupId, string noteId)
        {
            Operator requestOperator = OperatorModel.GetInstance().GetOperatorByEmail(GetTokenFromHeader().LoginId);
            int totalCount = requestOperator.Id == operatorId ? NotesModel.GetInstance().RemoveNote(operatorId, noteId) : 0;
            if (totalCount == 1)
            {
                // This mirrors DeleteNote but uses the event name "DeleteNote" where that route
                // sends "DeleteNotes", so clients can tell which route removed the note.
                _shareNoteHub.Clients.Group(groupId).SendAsync("DeleteNote", operatorId + "/" + groupId + "/" + noteId);
            }

            return Ok(totalCount);
        }
    }
}
