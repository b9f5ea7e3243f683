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
using RMS.Utility.Models;

namespace RMS.GrpcService.Services
{
    public class TechnicianService : RpcTechnician.RpcTechnicianBase
    {        

        public TechnicianService(AppDbContext db, AuthConfig authConfig) { }

        /// <summary>
        /// Removing Technician from this list would leave technicians unable to call any status
        /// update, since this is the only status RPC in the service.
        /// </summary>
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,Technician")]
        public override async Task<TechnicianResponse> StatusUpdateTechnician(TechnicianRequest request, ServerCallContext context)
        {
            var response = new TechnicianResponse();

            return response;
        }

        /// <summary>
        /// The pending, active and completed lists share one lookup type and one role list, so
        /// changing access for one of them without the other two would make them differ.
        /// </summary>
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,Technician")]
        public override async Task<TechniciansList> GetPendingTechnicianById(TechnicianLookupModel request, ServerCallContext context)
        {
            var list = new TechniciansList();          

            return list;
        }

        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,Technician")]
        public override async Task<TechniciansList> GetActiveTechnicianById(TechnicianLookupModel request, ServerCallContext context)
        {
            var list = new TechniciansList();          

            return list;
        }

        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,Technician")]
        public override async Task<TechniciansList> GetCompleteTechnicianById(TechnicianLookupModel request, ServerCallContext context)
        {
            var list = new TechniciansList();
         
            return list;
        }

        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin")]
        public override async Task<TechnicianResponse> InsertTechnician(TechnicianRequest request, ServerCallContext context)
        {

            var response = new TechnicianResponse();

            return response;
        }

        /// <summary>
        /// Unlike the other writes here, this admits User but not Technician, so a plain user can
        /// call it while a technician cannot.
        /// </summary>
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,User")]
        public override async Task<TechnicianResponse> UpdateTechnician(TechnicianRequest request, ServerCallContext context)
        {

            var response = new TechnicianResponse();

            return response;
        }

        /// <summary>
        /// This answers with TechnicianDocsModel, whereas GetTechnicianById answers with
        /// TechnicianRequest, so the two lookups take the same TechnicianLookupModel but return
        /// different message shapes.
        /// </summary>
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin")]
        public override async Task<TechnicianDocsModel> ViewTechnicianById(TechnicianLookupModel request, ServerCallContext context)
        {
            var list = new TechnicianDocsModel();
           
            return list;
        }

        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin")]
        public override async Task<TechnicianRequest> GetTechnicianById(TechnicianLookupModel request, ServerCallContext context)
        {
            var list = new TechnicianRequest();           

            return list;
        }

        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin")]
        public override async Task<TechniciansList> GetAllTechnicians(Empty request, ServerCallContext context)
        {
            var list = new TechniciansList();          

            return list;
        }

        /// <summary>
        /// The filter criteria arrive as a TechnicianRequest, the same message used for insert and
        /// update, rather than as a dedicated filter type.
        /// </summary>
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin")]
        public override async Task<TechniciansList> GetAllTechniciansFilter(TechnicianRequest request, ServerCallContext context)
        {
            var list = new TechniciansList();

            return list;
        }

        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin")]
        public override async Task<TechnicianResponse> DeleteTechnician(TechnicianLookupModel request, ServerCallContext context)
        {

            var response = new TechnicianResponse();

            return response;
        }

        /// <summary>
        /// Document deletion takes the same TechnicianLookupModel as whole-record deletion, so the
        /// target is set by which RPC is called and not by the request type.
        /// </summary>
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin")]
        public override async Task<TechnicianResponse> DeleteTechnicianDocument(TechnicianLookupModel request, ServerCallContext context)
        {

            var response = new TechnicianResponse();

            return response;
        }

        /// <summary>
        /// The image and document fetches both take TechnicianImageRequest and answer with
        /// TechnicianImageResponse, so callers read both results through the same message type.
        /// </summary>
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,Technician")]
        public override async Task<TechnicianImageResponse> GetTechnicianImageByAccountId(TechnicianImageRequest request, ServerCallContext context)
        {
            var response = new TechnicianImageResponse();

            return response;
        }

        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin,Technician")]
        public override async Task<TechnicianImageResponse> GetTechnicianDocByAccountId(TechnicianImageRequest request, ServerCallContext context)
        {
            var response = new TechnicianImageResponse();

            return response;
        }
    }
}
