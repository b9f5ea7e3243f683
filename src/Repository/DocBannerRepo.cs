using Grpc.Core;
using Microsoft.EntityFrameworkCore;
using RMS.GrpcService.Context;
using RMS.GrpcService.DbModels;
using RMS.Utility.Common;
using RMS.Utility.Helper;
using RMS.Utility.Models;

namespace RMS.GrpcService.Repository
{
    public class DocBannerRepo
    {
        private readonly AppDbContext _db;
        private readonly AuthConfig _authConfig;

        public DocBannerRepo(AppDbContext db, AuthConfig authConfig)
        {
            _db = db;
            _authConfig = authConfig;
        }

        public async Task<DocBannerResponse> InsertDocBanner(DocBannerRequest request, ServerCallContext context)
        {
            var banner = new DocBanner();
            await Fill(banner, request);
            _db.DocBanners.Add(banner);
            await _db.SaveChangesAsync();
            return new DocBannerResponse { Id = banner.Id, IsSuccess = true, Message = "Doc banner saved." };
        }

        public async Task<DocBannerResponse> UpdateDocBanner(DocBannerRequest request, ServerCallContext context)
        {
            var banner = await Find(request.Id);
            if (banner == null)
                return new DocBannerResponse { Id = request.Id, Message = "Doc banner not found." };
            await Fill(banner, request);
            await _db.SaveChangesAsync();
            return new DocBannerResponse { Id = banner.Id, IsSuccess = true, Message = "Doc banner updated." };
        }

        public async Task<DocBannerRequest> GetDocBannerById(DocBannerLookupModel request, ServerCallContext context)
        {
            var banner = await Find(request.Id);
            return banner == null ? new DocBannerRequest() : ToMessage(banner);
        }

        public async Task<DocBannerDocsModel> GetDocBannerDocById(DocBannerDocLookupModel request, ServerCallContext context)
        {
            var banner = await Find(request.Id);
            if (banner == null)
                return new DocBannerDocsModel();
            return new DocBannerDocsModel
            {
                Id = banner.Id,
                DocName = banner.DocName,
                DocContent = await StoredFile.ReadAsync(banner.DocPath)
            };
        }

        public async Task<DocBannersList> GetAllDocBanners(ResDocBannerLookupModel request, ServerCallContext context)
        {
            var banners = await _db.DocBanners
                .Where(b => !b.IsDeleted && (request.ResidenceId == 0 || b.ResidenceId == request.ResidenceId))
                .OrderBy(b => b.Id).ToListAsync();
            return new DocBannersList { DocBanners = { banners.Select(ToMessage) } };
        }

        public async Task<DocBannerResponse> DeleteDocBanner(DocBannerLookupModel request, ServerCallContext context)
        {
            var banner = await Find(request.Id);
            if (banner == null)
                return new DocBannerResponse { Id = request.Id, Message = "Doc banner not found." };
            banner.IsDeleted = true;
            await _db.SaveChangesAsync();
            return new DocBannerResponse { Id = banner.Id, IsSuccess = true, Message = "Doc banner deleted." };
        }

        private Task<DocBanner?> Find(int id) => _db.DocBanners.FirstOrDefaultAsync(b => b.Id == id && !b.IsDeleted);

        private static async Task Fill(DocBanner banner, DocBannerRequest request)
        {
            banner.ResidenceId = request.ResidenceId;
            banner.Title = request.Title;
            banner.Description = request.Description;
            banner.IsActive = request.IsActive;
            if (request.DocContent.Length > 0)
            {
                banner.DocName = request.DocName;
                banner.DocPath = await FileHelper.SaveAsync("docbanners", request.DocName, request.DocContent.ToByteArray());
            }
        }

        private static DocBannerRequest ToMessage(DocBanner banner) => new()
        {
            Id = banner.Id,
            ResidenceId = banner.ResidenceId,
            Title = banner.Title,
            Description = banner.Description,
            DocName = banner.DocName,
            IsActive = banner.IsActive
        };
    }
}
