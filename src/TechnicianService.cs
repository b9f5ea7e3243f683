/*
 * Serves technician records over gRPC as overrides of the generated RpcTechnician base, with each
 * method gated by an Authorize role list that ASP.NET Core checks before the body runs. There are
 * three tiers of access. Registration, single-record and document lookups, full and filtered
 * listings and both deletions are limited to the three admin roles. The status update, the
 * pending, active and completed lists and the photo and document fetches by account id also admit
 * Technician, and UpdateTechnician alone admits User instead. A caller needs only one of the
 * listed roles.
 */
using Grpc.Core;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using RMS.GrpcService.Context;
using RMS.GrpcService.Entities;
using RMS.Utility.Common;
using RMS.Utility.Constants;
using RMS.Utility.Enums;
using RMS.Utility.Helper;
using RMS.Utility.Models;

namespace RMS.GrpcService.Services
{
    public class TechnicianService : RpcTechnician.RpcTechnicianBase
    {        

        private readonly AppDbContext _db;

        public TechnicianService(AppDbContext db, AuthConfig authConfig) { _db = db; }

        /// <summary>
        /// Removing Technician from this list would leave technicians unable to call any status
        /// update, since this is the only status RPC in the service.
        /// </summary>
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,Technician")]
        public override async Task<TechnicianResponse> StatusUpdateTechnician(TechnicianRequest request, ServerCallContext context)
        {
            var technician = await _db.Technicians.FindAsync(request.Id);
            if (technician == null)
                return new TechnicianResponse { Id = request.Id, Message = "Technician not found." };
            if (!Enum.IsDefined(typeof(TechnicianStatus), request.Status))
                return new TechnicianResponse { Id = request.Id, Message = "Unknown technician status." };
            technician.Status = request.Status;
            await _db.SaveChangesAsync();
            return new TechnicianResponse { Id = technician.Id, IsSuccess = true, Message = "Technician status updated." };
        }

        /// <summary>
        /// The pending, active and completed lists share one lookup type and one role list, so
        /// changing access for one of them without the other two would make them differ.
        /// </summary>
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,Technician")]
        public override async Task<TechniciansList> GetPendingTechnicianById(TechnicianLookupModel request, ServerCallContext context)
        {
            return await List(t => t.Status == (int)TechnicianStatus.Pending && (request.ResidenceId == 0 || t.ResidenceId == request.ResidenceId));
        }

        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,Technician")]
        public override async Task<TechniciansList> GetActiveTechnicianById(TechnicianLookupModel request, ServerCallContext context)
        {
            return await List(t => t.Status == (int)TechnicianStatus.Active && (request.ResidenceId == 0 || t.ResidenceId == request.ResidenceId));
        }

        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,Technician")]
        public override async Task<TechniciansList> GetCompleteTechnicianById(TechnicianLookupModel request, ServerCallContext context)
        {
            return await List(t => t.Status == (int)TechnicianStatus.Complete && (request.ResidenceId == 0 || t.ResidenceId == request.ResidenceId));
        }

        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin")]
        public override async Task<TechnicianResponse> InsertTechnician(TechnicianRequest request, ServerCallContext context)
        {
            var technician = new Technician { Status = (int)TechnicianStatus.Pending };
            await Fill(technician, request);
            _db.Technicians.Add(technician);
            await _db.SaveChangesAsync();
            return new TechnicianResponse { Id = technician.Id, IsSuccess = true, Message = "Technician saved." };
        }

        /// <summary>
        /// Unlike the other writes here, this admits User but not Technician, so a plain user can
        /// call it while a technician cannot.
        /// </summary>
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,User")]
        public override async Task<TechnicianResponse> UpdateTechnician(TechnicianRequest request, ServerCallContext context)
        {
            var technician = await _db.Technicians.FindAsync(request.Id);
            if (technician == null)
                return new TechnicianResponse { Id = request.Id, Message = "Technician not found." };
            await Fill(technician, request);
            await _db.SaveChangesAsync();
            return new TechnicianResponse { Id = technician.Id, IsSuccess = true, Message = "Technician updated." };
        }

        /// <summary>
        /// This answers with TechnicianDocsModel, whereas GetTechnicianById answers with
        /// TechnicianRequest, so the two lookups take the same TechnicianLookupModel but return
        /// different message shapes.
        /// </summary>
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin")]
        public override async Task<TechnicianDocsModel> ViewTechnicianById(TechnicianLookupModel request, ServerCallContext context)
        {
            var technician = await _db.Technicians.Include(t => t.Documents).FirstOrDefaultAsync(t => t.Id == request.Id);
            if (technician == null)
                return new TechnicianDocsModel();
            return new TechnicianDocsModel { Technician = ToMessage(technician), Documents = { await Documents(technician) } };
        }

        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin")]
        public override async Task<TechnicianRequest> GetTechnicianById(TechnicianLookupModel request, ServerCallContext context)
        {
            var technician = await _db.Technicians.FindAsync(request.Id);
            return technician == null ? new TechnicianRequest() : ToMessage(technician);
        }

        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin")]
        public override async Task<TechniciansList> GetAllTechnicians(Empty request, ServerCallContext context)
        {
            return await List(t => true);
        }

        /// <summary>
        /// The filter criteria arrive as a TechnicianRequest, the same message used for insert and
        /// update, rather than as a dedicated filter type.
        /// </summary>
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin")]
        public override async Task<TechniciansList> GetAllTechniciansFilter(TechnicianRequest request, ServerCallContext context)
        {
            var technicians = _db.Technicians.AsQueryable();
            if (request.AccountId != "") technicians = technicians.Where(t => t.AccountId == request.AccountId);
            if (request.ResidenceId > 0) technicians = technicians.Where(t => t.ResidenceId == request.ResidenceId);
            if (request.Name != "") technicians = technicians.Where(t => t.Name.Contains(request.Name));
            if (request.Phone != "") technicians = technicians.Where(t => t.Phone == request.Phone);
            if (request.Skill != "") technicians = technicians.Where(t => t.Skill == request.Skill);
            if (request.Status > 0) technicians = technicians.Where(t => t.Status == request.Status);
            return new TechniciansList { Technicians = { (await technicians.OrderBy(t => t.Id).ToListAsync()).Select(ToMessage) } };
        }

        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin")]
        public override async Task<TechnicianResponse> DeleteTechnician(TechnicianLookupModel request, ServerCallContext context)
        {
            var technician = await _db.Technicians.Include(t => t.Documents).FirstOrDefaultAsync(t => t.Id == request.Id);
            if (technician == null)
                return new TechnicianResponse { Id = request.Id, Message = "Technician not found." };
            _db.TechnicianDocuments.RemoveRange(technician.Documents);
            _db.Technicians.Remove(technician);
            await _db.SaveChangesAsync();
            return new TechnicianResponse { Id = request.Id, IsSuccess = true, Message = "Technician deleted." };
        }

        /// <summary>
        /// Document deletion takes the same TechnicianLookupModel as whole-record deletion, so the
        /// target is set by which RPC is called and not by the request type.
        /// </summary>
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin")]
        public override async Task<TechnicianResponse> DeleteTechnicianDocument(TechnicianLookupModel request, ServerCallContext context)
        {
            var document = await _db.TechnicianDocuments.FindAsync(request.Id);
            if (document == null)
                return new TechnicianResponse { Id = request.Id, Message = "Document not found." };
            _db.TechnicianDocuments.Remove(document);
            await _db.SaveChangesAsync();
            return new TechnicianResponse { Id = request.Id, IsSuccess = true, Message = "Document deleted." };
        }

        /// <summary>
        /// The image and document fetches both take TechnicianImageRequest and answer with
        /// TechnicianImageResponse, so callers read both results through the same message type.
        /// </summary>
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,Technician")]
        public override async Task<TechnicianImageResponse> GetTechnicianImageByAccountId(TechnicianImageRequest request, ServerCallContext context)
        {
            var technician = await _db.Technicians.FirstOrDefaultAsync(t => t.AccountId == request.AccountId);
            if (technician == null)
                return new TechnicianImageResponse();
            return new TechnicianImageResponse { FileName = technician.PhotoName, Content = await StoredFile.ReadAsync(technician.PhotoPath) };
        }

        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,Technician")]
        public override async Task<TechnicianImageResponse> GetTechnicianDocByAccountId(TechnicianImageRequest request, ServerCallContext context)
        {
            var technician = await _db.Technicians.Include(t => t.Documents).FirstOrDefaultAsync(t => t.AccountId == request.AccountId);
            if (technician == null)
                return new TechnicianImageResponse();
            return new TechnicianImageResponse { Documents = { await Documents(technician) } };
        }

        private async Task<TechniciansList> List(System.Linq.Expressions.Expression<Func<Technician, bool>> filter)
        {
            var technicians = await _db.Technicians.Where(filter).OrderBy(t => t.Id).ToListAsync();
            return new TechniciansList { Technicians = { technicians.Select(ToMessage) } };
        }

        // Sets the fields sent; the photo and any new documents are stored under the upload folder.
        private static async Task Fill(Technician technician, TechnicianRequest request)
        {
            technician.AccountId = request.AccountId;
            technician.ResidenceId = request.ResidenceId;
            technician.Name = request.Name;
            technician.Phone = request.Phone;
            technician.Skill = request.Skill;
            if (request.Photo.Length > 0)
            {
                technician.PhotoName = request.PhotoName;
                technician.PhotoPath = await FileHelper.SaveAsync("technicians", request.PhotoName, request.Photo.ToByteArray());
            }
            foreach (var document in request.Documents)
                technician.Documents.Add(new TechnicianDocument
                {
                    DocName = document.DocName,
                    DocPath = await FileHelper.SaveAsync("technicians", document.DocName, document.Content.ToByteArray())
                });
        }

        private static async Task<List<TechnicianDoc>> Documents(Technician technician)
        {
            var documents = new List<TechnicianDoc>();
            foreach (var document in technician.Documents.OrderBy(d => d.Id))
                documents.Add(new TechnicianDoc { Id = document.Id, DocName = document.DocName, Content = await StoredFile.ReadAsync(document.DocPath) });
            return documents;
        }

        private static TechnicianRequest ToMessage(Technician technician) => new()
        {
            Id = technician.Id,
            AccountId = technician.AccountId,
            ResidenceId = technician.ResidenceId,
            Name = technician.Name,
            Phone = technician.Phone,
            Skill = technician.Skill,
            Status = technician.Status,
            PhotoName = technician.PhotoName
        };
    }
}
