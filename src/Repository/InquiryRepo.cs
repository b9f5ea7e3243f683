/*
 * Keeps inquiries against a residence through AppDbContext: insert, update, read by Id, list and
 * soft delete, each answered with a gRPC message. Find hides rows flagged IsDeleted, so update,
 * lookup and delete all treat a deleted inquiry as missing. Fill copies the request onto the
 * entity for both insert and update, and ToMessage maps stored rows back.
 */
using Grpc.Core;
using Microsoft.EntityFrameworkCore;
using RMS.GrpcService.Context;
using RMS.GrpcService.DbModels;
using RMS.Utility.Models;

namespace RMS.GrpcService.Repository
{
    public class InquiryRepo
    {
        private readonly AppDbContext _db;
        private readonly AuthConfig _authConfig;

        public InquiryRepo(AppDbContext db, AuthConfig authConfig)
        {
            _db = db;
            _authConfig = authConfig;
        }

        public async Task<InquiryResponse> InsertInquiry(InquiryRequest request, ServerCallContext context)
        {
            var inquiry = Fill(new Inquiry(), request);
            _db.Inquiries.Add(inquiry);
            await _db.SaveChangesAsync();
            // Id is read after SaveChangesAsync so that the response carries the key stored with
            // the new row.
            return new InquiryResponse { Id = inquiry.Id, IsSuccess = true, Message = "Inquiry saved." };
        }

        public async Task<InquiryResponse> UpdateInquiry(InquiryRequest request, ServerCallContext context)
        {
            var inquiry = await Find(request.Id);
            if (inquiry == null)
                return new InquiryResponse { Id = request.Id, Message = "Inquiry not found." };
            // Fields are copied without checks, so any left at their defaults replace the stored
            // values.
            Fill(inquiry, request);
            await _db.SaveChangesAsync();
            return new InquiryResponse { Id = inquiry.Id, IsSuccess = true, Message = "Inquiry updated." };
        }

        public async Task<InquiryRequest> GetInquiryById(InquiryLookupModel request, ServerCallContext context)
        {
            var inquiry = await Find(request.Id);
            // A missing inquiry yields an empty message, not an error.
            return inquiry == null ? new InquiryRequest() : ToMessage(inquiry);
        }

        public async Task<InquirysList> GetAllInquirys(ResInquiryLookupModel request, ServerCallContext context)
        {
            // A ResidenceId of 0 lifts the residence filter: 0 lists every inquiry that is not
            // deleted, while 7 lists only those of residence 7, in Id order.
            var inquiries = await _db.Inquiries
                .Where(i => !i.IsDeleted && (request.ResidenceId == 0 || i.ResidenceId == request.ResidenceId))
                .OrderBy(i => i.Id).ToListAsync();
            return new InquirysList { Inquirys = { inquiries.Select(ToMessage) } };
        }

        public async Task<InquiryResponse> DeleteInquiry(InquiryLookupModel request, ServerCallContext context)
        {
            var inquiry = await Find(request.Id);
            if (inquiry == null)
                return new InquiryResponse { Id = request.Id, Message = "Inquiry not found." };
            // Soft delete: the row stays in the table, but Find and the listing skip it from now
            // on.
            inquiry.IsDeleted = true;
            await _db.SaveChangesAsync();
            return new InquiryResponse { Id = inquiry.Id, IsSuccess = true, Message = "Inquiry deleted." };
        }

        private Task<Inquiry?> Find(int id) => _db.Inquiries.FirstOrDefaultAsync(i => i.Id == id && !i.IsDeleted);

        private static Inquiry Fill(Inquiry inquiry, InquiryRequest request)
        {
            inquiry.ResidenceId = request.ResidenceId;
            inquiry.UserId = request.UserId;
            inquiry.Subject = request.Subject;
            inquiry.Message = request.Message;
            return inquiry;
        }

        private static InquiryRequest ToMessage(Inquiry inquiry) => new()
        {
            Id = inquiry.Id,
            ResidenceId = inquiry.ResidenceId,
            UserId = inquiry.UserId,
            Subject = inquiry.Subject,
            Message = inquiry.Message
        };
    }
}
