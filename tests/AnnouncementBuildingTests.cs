/*
 * Drives the announcement and building gRPC services through the shared server fixture, mostly
 * with the admin token, and checks both the answers and what the database holds afterwards.
 * Announcement helpers build a request dated from today's UTC date, insert it, and read back the
 * single announcement listed for its user id. Documents are sent as a JSON array of name and
 * base64 content, and come back as JSON entries that also carry a numeric id and a uniqueFileName,
 * which later updates and document reads use.
 */
using System.Text.Json;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using RMS.GrpcService;
using RMS.GrpcService.Models;
using Xunit;
using static RMS.GrpcService.Tests.ServerFixture;

namespace RMS.GrpcService.Tests;

[Collection("server")]
public class AnnouncementBuildingTests(ServerFixture server)
{
    private Metadata Admin => Bearer(server.AdminToken);
    private RpcAnnouncement.RpcAnnouncementClient Announcements => new(server.Channel);
    private RpcBuilding.RpcBuildingClient Buildings => new(server.Channel);

    /// <summary>
    /// Builds the DocPath JSON: each name is paired with the base64 of the UTF-8 text "content of
    /// &lt;name&gt;", so a document read back can be checked against that exact text.
    /// </summary>
    private static string Docs(params string[] names) =>
        JsonSerializer.Serialize(names.Select(n => new { name = n, content = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes($"content of {n}")) }));

    /// <summary>
    /// Publication is today's UTC date and validity is validDays later; the default of three passes
    /// the service's tomorrow-or-later rule, while zero makes validity equal today and is refused.
    /// </summary>
    private static AnnouncementRequest Announcement(string user, string type = "1", int validDays = 3, string docs = "") => new()
    {
        PublicationDate = Timestamp.FromDateTime(DateTime.UtcNow.Date), AnnouncementType = type, Title = "Water cut",
        ValidityDate = Timestamp.FromDateTime(DateTime.UtcNow.Date.AddDays(validDays)), Description = "No water on Monday.",
        UserId = user, DocPath = docs
    };

    /// <summary>
    /// Inserts, then expects exactly one announcement for the request's user id, so every caller
    /// must pass a user id that no other test uses.
    /// </summary>
    private AnnouncementRequest Insert(AnnouncementRequest request)
    {
        Assert.True(Announcements.InsertAnnouncement(request, Admin).IsSuccess);
        return Assert.Single(Announcements.GetAnnouncementByUserId(new AnnouncementRequest { UserId = request.UserId }, Admin).Announcements);
    }

    /// <summary>
    /// Parses DocPath as a JSON array; an empty DocPath would make this throw, so it is only called
    /// on announcements that were stored with documents.
    /// </summary>
    private static List<JsonElement> DocList(AnnouncementRequest a) => JsonSerializer.Deserialize<List<JsonElement>>(a.DocPath)!;

    [Fact]
    public void InsertedAnnouncementKeepsItsDocumentsAndGzippedDescription()
    {
        var stored = Insert(Announcement("ann-1", docs: Docs("plan.pdf", "notice.txt")));

        Assert.Equal("No water on Monday.", stored.Description);
        // The table column must differ from the plain text, so the service transforms the
        // description when writing it and reverses that when answering.
        using (var db = Db())
            Assert.NotEqual("No water on Monday.", db.Announcements.Single(a => a.Id == stored.Id).Description);
        Assert.Equal(["plan.pdf", "notice.txt"], DocList(stored).Select(d => d.GetProperty("name").GetString()));

        var refused = Announcements.InsertAnnouncement(Announcement("ann-1b", validDays: 0), Admin);
        Assert.Equal((false, "Announcement insert validity date should be greater than or equal to tomorrow."), (refused.IsSuccess, refused.Message));
    }

    [Fact]
    public void UpdateAddsAndRemovesDocumentsAndListsFollow()
    {
        var stored = Insert(Announcement("ann-2", docs: Docs("old.pdf")));
        var oldDoc = DocList(stored)[0].GetProperty("id").GetInt32();

        // The update adds new.pdf and removes old.pdf by its numeric id, so the read-back by id
        // must list only new.pdf.
        var update = Announcement("ann-2", docs: Docs("new.pdf"));
        update.Id = stored.Id;
        update.Title = "Water back";
        update.DeletedDocIds.Add(oldDoc);
        Assert.True(Announcements.UpdateAnnouncement(update, Admin).IsSuccess);

        var byId = Announcements.GetAnnouncementById(new AnnouncementLookupModel { Id = stored.Id }, Admin);
        Assert.Equal("Water back", byId.Title);
        Assert.Equal(["new.pdf"], DocList(byId).Select(d => d.GetProperty("name").GetString()));
        // A plain account created for this test is refused the same update, and the title read
        // back afterwards is still the admin's.
        var user = Bearer(server.SignIn(AddUser("announcement-user").Username, Password));
        Assert.False(Announcements.UpdateAnnouncement(new AnnouncementRequest(update) { Title = "Not mine" }, user).IsSuccess);
        Assert.Equal("Water back", Announcements.GetAnnouncementById(new AnnouncementLookupModel { Id = stored.Id }, Admin).Title);

        // Type "0" is listed only by GetNoticeByUserId and not by GetAnnouncementByUserId, while
        // the type "1" announcement appears when all announcements are filtered by type "1".
        Assert.True(Announcements.InsertAnnouncement(Announcement("ann-3", type: "0"), Admin).IsSuccess);
        Assert.Equal("0", Assert.Single(Announcements.GetNoticeByUserId(new AnnouncementRequest { UserId = "ann-3" }, Admin).Announcements).AnnouncementType);
        Assert.Empty(Announcements.GetAnnouncementByUserId(new AnnouncementRequest { UserId = "ann-3" }, Admin).Announcements);
        Assert.Contains(Announcements.GetAllAnnouncements(new ResAnnouncementLookupModel { ResAnnouncementTypeId = "1" }, Admin).Announcements, a => a.Id == stored.Id);

        // Validity equal to today is refused on update too, with a message naming the update.
        var refused = Announcements.UpdateAnnouncement(new AnnouncementRequest(update) { ValidityDate = Timestamp.FromDateTime(DateTime.UtcNow.Date) }, Admin);
        Assert.Equal("Announcement update validity date should be greater than or equal to tomorrow.", refused.Message);
    }

    [Fact]
    public void DocumentIsReadBack()
    {
        var stored = Insert(Announcement("ann-4", docs: Docs("map.png")));
        // Documents are fetched by their uniqueFileName, not the numeric id; an unknown value
        // answers an empty list rather than an error.
        var docId = DocList(stored)[0].GetProperty("uniqueFileName").GetString();

        var doc = Assert.Single(Announcements.GetAnnouncementDocById(new AnnouncementDocLookupModel { AnnouncementId = stored.Id, DocId = docId }, Admin).AnnouncementDocs);
        Assert.Equal(("map.png", "content of map.png"), (doc.AnnouncementDocName, doc.AnnouncementDocContent.ToStringUtf8()));
        Assert.Empty(Announcements.GetAnnouncementDocById(new AnnouncementDocLookupModel { AnnouncementId = stored.Id, DocId = "unknown" }, Admin).AnnouncementDocs);
    }

    [Fact]
    public void DeletedAnnouncementLeavesTheLists()
    {
        var stored = Insert(Announcement("ann-5"));

        // After delete the announcement leaves both lists, and a lookup by its id answers an empty
        // message with Id 0 instead of throwing.
        Assert.True(Announcements.DeleteAnnouncement(new AnnouncementLookupModel { Id = stored.Id, UserId = "ann-5" }, Admin).IsSuccess);
        Assert.Empty(Announcements.GetAnnouncementByUserId(new AnnouncementRequest { UserId = "ann-5" }, Admin).Announcements);
        Assert.DoesNotContain(Announcements.GetAllAnnouncements(new ResAnnouncementLookupModel { ResAnnouncementTypeId = "1" }, Admin).Announcements, a => a.Id == stored.Id);
        Assert.Equal(0, Announcements.GetAnnouncementById(new AnnouncementLookupModel { Id = stored.Id }, Admin).Id);
    }

    [Fact]
    public void BuildingsKeepTheirImageOwnersAndCompany()
    {
        // Three owner records: the owner, the actual owner at insert, and a different actual owner
        // for the update.
        var owner = AddOwner("Landlord").ToString();
        var actualOwner = AddOwner("Real landlord").ToString();
        var newOwner = AddOwner("New landlord").ToString();
        var company = Guid.NewGuid();
        using (var db = Db())
        {
            db.Companies.Add(new Company { Id = company, Name = "Facility Co" });
            db.SaveChanges();
        }

        // These image bytes sent as base64 must come back unchanged from GetBuildingById even
        // after an update that sends no image.
        var image = Convert.ToBase64String([1, 2, 3]);
        Assert.True(Buildings.InsertBuilding(new BuildingRequest { OwnerId = owner, ActualOwnerId = actualOwner, Name = "Tower B", Code = "TB", BuildingImageContent = image, IsActive = true, UserId = "u", CompanyId = company.ToString() }, Admin).IsSuccess);
        // Two more buildings name owner and company ids with no matching record; both inserts
        // still succeed and both appear in the listing.
        Assert.True(Buildings.InsertBuilding(new BuildingRequest { OwnerId = Guid.NewGuid().ToString(), Name = "Ownerless", CompanyId = Guid.NewGuid().ToString() }, Admin).IsSuccess);
        Assert.True(Buildings.InsertBuilding(new BuildingRequest { OwnerId = Guid.NewGuid().ToString(), ActualOwnerId = Guid.NewGuid().ToString(), Name = "Ownerless too" }, Admin).IsSuccess);
        var inserted = Buildings.GetAllBuildings(new Empty(), Admin).Buildings;
        Assert.Equal(2, inserted.Count(b => b.Name.StartsWith("Ownerless")));
        // The listing's OwnerName is matched against the actual owner's name, and CompanyName
        // against the seeded company, which picks out the one inserted building.
        var id = inserted.Single(b => b.Name == "Tower B" && b.CompanyName == "Facility Co" && b.OwnerName == "Real landlord").Id;

        // A user tied to this building may update it and an unrelated user may not; after the
        // resident's update, the refresh token that the resident's sign-in created has already
        // expired.
        var resident = Bearer(server.SignIn(AddUser("tower-b-resident", buildingId: id).Username, Password));
        var outsider = Bearer(server.SignIn(AddUser("tower-b-outsider").Username, Password));
        var update = new BuildingRequest { Id = id, OwnerId = owner, ActualOwnerId = newOwner, Name = "Tower B2", Code = "TB", CompanyId = company.ToString(), IsActive = true };
        Assert.False(Buildings.UpdateBuilding(update, outsider).IsSuccess);
        Assert.True(Buildings.UpdateBuilding(update, resident).IsSuccess);
        using (var db = Db())
            Assert.True(db.RefreshTokens.Single(t => t.UserId == db.RmsUsers.Single(u => u.Username == "tower-b-resident").Id).Expires < DateTime.UtcNow);

        var byId = Buildings.GetBuildingById(new BuildingLookupModel { Id = id }, Admin);
        // After update, OwnerName follows the new actual owner while the company and image are
        // kept.
        Assert.Equal(("Tower B2", image), (byId.Name, byId.BuildingImageContent));
        var listed = Buildings.GetAllBuildings(new Empty(), Admin).Buildings.Single(b => b.Id == id);
        Assert.Equal(("New landlord", "Facility Co"), (listed.OwnerName, listed.CompanyName));

        // Deleting removes the building from the listing, a later GetBuildingById throws NotFound,
        // and an update for id -1 reports failure.
        Assert.True(Buildings.DeleteBuilding(new BuildingLookupModel { Id = id, UserId = "u" }, Admin).IsSuccess);
        Assert.DoesNotContain(Buildings.GetAllBuildings(new Empty(), Admin).Buildings, b => b.Id == id);
        Assert.Equal(StatusCode.NotFound, Assert.Throws<RpcException>(() => Buildings.GetBuildingById(new BuildingLookupModel { Id = id }, Admin)).StatusCode);
        Assert.False(Buildings.UpdateBuilding(new BuildingRequest { Id = -1, OwnerId = owner }, Admin).IsSuccess);
    }
}
