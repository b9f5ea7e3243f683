/*
 * Handles the files attached to announcements, in both directions. Incoming doc_path JSON is
 * parsed into DocMeta records, each entry's base64 content is written to disk through FileHelper,
 * and the resulting AnnouncementDocument rows are tied to an announcement and saved through the
 * shared _db. Outgoing, stored announcements and one shared list of document rows become
 * AnnouncementRequest messages whose DocPath lists each file's id, unique name and file name.
 * AddDocuments and RemoveDocuments each call SaveChangesAsync themselves.
 */
using System.Text.Json;
using Google.Protobuf.Collections;
using Microsoft.EntityFrameworkCore;
using RMS.GrpcService.Context;
using RMS.GrpcService.Models;
using RMS.Utility.Helper;
using RMS.Utility.Models;

namespace RMS.GrpcService.Services;

public partial class AnnouncementService
{
    private readonly AppDbContext _db;
    private readonly AuthConfig _authConfig;

    // doc_path carries the documents as JSON: [{"name":"a.pdf","content":"<base64>"}] on the way in,
    // [{"id":1,"uniqueFileName":"...","name":"a.pdf"}] on the way out (GetAnnouncementDocById reads the content).
    private record DocMeta(int Id = 0, string UniqueFileName = "", string Name = "", string? Content = null);

    /// <summary>
    /// Web defaults write camelCase names and read names case-insensitively, which is what lets the
    /// lowercase doc_path keys bind to DocMeta.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// An empty deleted-id list is passed, so every entry that carries content is stored.
    /// </summary>
    private async Task UploadDocuments(int announcementId, string docPath, string userId) =>
        await AddDocuments(announcementId, await GetDocsFromMeta(docPath, userId, new RepeatedField<int>()));

    private static async Task<List<AnnouncementDocument>> GetDocsFromMeta(string docPath, string userId,
        RepeatedField<int> deletedDocIds)
    {
        List<AnnouncementDocument> documents = new();
        // A null or empty docPath gives an empty list, so nothing is written to disk.
        if (string.IsNullOrEmpty(docPath))
        {
            return documents;
        }

        // Entries without Content, such as ones echoed back from GetAnnouncementsList, are
        // skipped, and so is any entry whose Id is in deletedDocIds. For example,
        // [{"id":3,"content":"..."},{"name":"b.pdf","content":"..."}] with deleted ids [3] stores
        // only b.pdf.
        foreach (var meta in JsonSerializer.Deserialize<List<DocMeta>>(docPath, JsonOptions)!
                     .Where(x => x.Content != null && !deletedDocIds.Contains(x.Id)))
        {
            // The file is written before the row exists. FileName drops the extension, which
            // survives only in FilePath, and "N" gives 32 hex digits with no hyphens.
            documents.Add(new AnnouncementDocument
            {
                UniqueFileName = Guid.NewGuid().ToString("N"),
                FileName = Path.GetFileNameWithoutExtension(meta.Name),
                FilePath = await FileHelper.SaveAsync("announcements", meta.Name, Convert.FromBase64String(meta.Content!)),
                CreatedBy = userId
            });
        }

        return documents;
    }

    private async Task AddDocuments(int announcementId, List<AnnouncementDocument> documents)
    {
        // The foreign key is set on every row before they are added, because GetDocsFromMeta
        // builds the rows without an announcement.
        documents.ForEach(x => x.AnnouncementId = announcementId);
        await _db.AnnouncementDocuments.AddRangeAsync(documents);
        await _db.SaveChangesAsync();
    }

    private async Task RemoveDocuments(RepeatedField<int> ids)
    {
        // RemoveRange loads the matching rows and marks them deleted, and the next line saves.
        // Only database rows are affected here.
        _db.AnnouncementDocuments.RemoveRange(_db.AnnouncementDocuments.Where(x => ids.Contains(x.Id)));
        await _db.SaveChangesAsync();
    }

    private Task<List<AnnouncementDocument>> GetAnnouncementDocuments(int announcementId) =>
        GetAnnouncementDocuments(new List<int> { announcementId });

    /// <summary>
    /// Contains over the id list becomes one SQL IN query, so one call can fetch documents for many
    /// announcements.
    /// </summary>
    private Task<List<AnnouncementDocument>> GetAnnouncementDocuments(List<int> announcementIds) =>
        _db.AnnouncementDocuments.Where(x => announcementIds.Contains(x.AnnouncementId)).ToListAsync();

    /// <summary>
    /// The shared documents list is filtered to this announcement's rows. The name is rebuilt as
    /// FileName plus the extension of FilePath, so "a" with a path ending ".pdf" gives "a.pdf".
    /// Content is never set.
    /// </summary>
    private static Task<AnnouncementRequest> GetAnnouncementsList(AnnouncementResponse announcement,
        List<AnnouncementDocument> documents) => Task.FromResult(new AnnouncementRequest
    {
        Id = announcement.Id,
        PublicationDate = announcement.PublicationDate,
        AnnouncementType = announcement.AnnouncementType,
        ValidityDate = announcement.ValidityDate,
        Title = announcement.Title,
        RelatedToGov = announcement.RelatedToGov,
        RelatedToConstruction = announcement.RelatedToConstruction,
        RelatedToInhabitant = announcement.RelatedToInhabitant,
        IsUrgent = announcement.IsUrgent,
        Description = announcement.Description,
        UserId = announcement.UserId,
        DocPath = JsonSerializer.Serialize(documents.Where(x => x.AnnouncementId == announcement.Id)
            .Select(x => new DocMeta(x.Id, x.UniqueFileName, $"{x.FileName}{Path.GetExtension(x.FilePath)}")), JsonOptions)
    });

    /// <summary>
    /// Announcements are mapped one after another in input order, each against the same full
    /// documents list.
    /// </summary>
    private async Task<AnnouncementsList> GetAnnouncementsList(List<AnnouncementResponse> announcements,
        List<AnnouncementDocument> documents)
    {
        AnnouncementsList list = new();
        foreach (var announcement in announcements)
        {
            list.Announcements.Add(await GetAnnouncementsList(announcement, documents));
        }

        return list;
    }
}
