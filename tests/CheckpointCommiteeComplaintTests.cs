/*
 * Runs the checkpoint, committee, complaint and dashboard services end to end against the shared
 * server and its database. AddResident seeds a residence once per id, then a block, a unit group,
 * an account, its unit and a login row, and returns the generated ids, which requests then send
 * through Enc. Results are read back through the list and by-id calls, and the failures checked
 * here arrive as entries in the answer's Errors list rather than as RPC exceptions.
 */
using System.Text;
using Grpc.Core;
using Microsoft.EntityFrameworkCore;
using RMS.GrpcService.Helper;
using RMS.GrpcService.Models;
using Xunit;
using static RMS.GrpcService.Tests.ServerFixture;

namespace RMS.GrpcService.Tests;

// Checkpoints, committees, complaints and the dashboard: active-record models behind AuthHelper, ids sent encoded.
[Collection("server")]
public class CheckpointCommiteeComplaintTests(ServerFixture server)
{
    private Metadata Admin => Bearer(server.AdminToken);
    private RpcCheckpoint.RpcCheckpointClient Checkpoints => new(server.Channel);
    private RpcCommitee.RpcCommiteeClient Commitees => new(server.Channel);
    private RpcComplaint.RpcComplaintClient Complaints => new(server.Channel);
    private RpcDashboard.RpcDashboardClient Dashboard => new(server.Channel);

    // The id form that clients send: base64 of the id's text.
    private static string Enc(string id) => Convert.ToBase64String(Encoding.UTF8.GetBytes(id));

    // A resident account of the residence that owns a unit of a block in a unit group; answers the account and unit ids.
    private static (int Account, int Unit, int Block, int Group) AddResident(string residence, string name, short status = 1)
    {
        using var db = Db();
        // The residence is added only when absent, so several residents can share one residence
        // id, as the dashboard test does.
        if (db.TbResidences.Find(residence) == null) db.TbResidences.Add(new TbResidence { ResidenceId = residence, ResidenceName = residence });
        var block = new TbTowerBlock { TowerBlockName = $"Block of {name}" };
        var group = new TbUnitGr { UnitGrName = $"Sector of {name}" };
        var account = new TbUser { Name = name, ResidenceId = residence, Status = status };
        db.AddRange(block, group, account);
        // This first save assigns the block, group and account ids that the unit and the login row
        // need.
        db.SaveChanges();
        var unit = new TbUnit { ResidenceId = residence, TowerBlockId = block.TowerBlockId, UnitGrId = group.UnitGrId, OwnerId = account.UserId };
        db.Add(unit);
        // The login row carries the account's status, so a resident added with status 0 counts as
        // an inactive account and as an inactive user on the dashboard.
        db.TblUserLogins.Add(new TblUserLogin { UserUnitId = account.UserId, UserStatus = status });
        db.SaveChanges();
        return (account.UserId, unit.UnitId, block.TowerBlockId, group.UnitGrId);
    }

    private string InsertCheckpoint(string residence, (int Account, int Unit, int Block, int Group) resident, string attended)
    {
        // Ids go encoded while the unit number, attendant and start time go as plain text, the
        // time written as year-month-day hours:minutes:seconds.
        var request = new CheckpointRequest
        {
            ResidenceId = Enc(residence), AccountId = Enc(resident.Account.ToString()), CheckpointId = Enc("gate-1"),
            UnitId = Enc(resident.Unit.ToString()), UnitNumber = "A-1", AttendedPersonName = attended, StartTime = "2026-12-01 10:00:00"
        };
        Assert.True(Checkpoints.InsertCheckpoint(request, Admin).IsSuccess);
        // Expects exactly one checkpoint in the residence, so each test uses its own residence id.
        return Checkpoints.GetAllCheckpoints(new ResCheckpointLookupModel { ResidenceId = Enc(residence) }, Admin).Checkpoints.Single().Id;
    }

    [Fact]
    public void CheckpointsAreInsertedReadUpdatedAndDeleted()
    {
        var resident = AddResident("res-checkpoints", "Amina");
        var id = InsertCheckpoint("res-checkpoints", resident, "Guard Ali");

        // The account filter also takes AccountType: the seeded account owns its unit, so Owner
        // finds the checkpoint and Tenant finds none.
        var byAccount = Checkpoints.GetAllCheckpoints(new ResCheckpointLookupModel { AccountId = Enc(resident.Account.ToString()), AccountType = "Owner" }, Admin).Checkpoints.Single();
        Assert.Equal((id, "Amina", "Block of Amina"), (byAccount.Id, byAccount.AccountName, byAccount.BlockName));
        Assert.Empty(Checkpoints.GetAllCheckpoints(new ResCheckpointLookupModel { AccountId = Enc(resident.Account.ToString()), AccountType = "Tenant" }, Admin).Checkpoints);

        var read = Checkpoints.GetCheckpointById(new CheckpointLookupModel { Id = Enc(id) }, Admin);
        // The by-id read answers the residence id in plain form and the admin account's username
        // as creator.
        Assert.Equal(("res-checkpoints", "superadmin", true), (read.ResidenceId, read.CreatedByName, read.IsActive));

        var update = new CheckpointRequest
        {
            Id = Enc(id), ResidenceId = Enc("res-checkpoints"), AccountId = Enc(resident.Account.ToString()), CheckpointId = Enc("gate-2"),
            UnitId = Enc(resident.Unit.ToString()), UnitNumber = "A-2", AttendedPersonName = "Guard Omar"
        };
        // The update replaces the checkpoint id, unit number and attendant, which the visit read
        // then shows.
        Assert.True(Checkpoints.UpdateCheckpoint(update, Admin).IsSuccess);
        var visit = Checkpoints.GetVisiteCheckpointById(new CheckpointRequest { Id = Enc(id) }, Admin);
        Assert.Equal(("gate-2", "A-2", "Guard Omar"), (visit.CheckpointId, visit.UnitNumber, visit.AttendedPersonName));

        // After delete the list is empty, a second delete reports NothingFound, and a by-id read
        // reports BadRequest.
        Assert.True(Checkpoints.DeleteCheckpoint(new CheckpointLookupModel { Id = Enc(id) }, Admin).IsSuccess);
        Assert.Empty(Checkpoints.GetAllCheckpoints(new ResCheckpointLookupModel { ResidenceId = Enc("res-checkpoints") }, Admin).Checkpoints);
        var again = Checkpoints.DeleteCheckpoint(new CheckpointLookupModel { Id = Enc(id) }, Admin);
        Assert.Equal((false, ErrorModel.NothingFound), (again.IsSuccess, again.Errors.Single()));
        Assert.Equal(ErrorModel.BadRequest, Checkpoints.GetCheckpointById(new CheckpointLookupModel { Id = Enc(id) }, Admin).Errors.Single());
    }

    [Fact]
    public void VisitsAreRecordedAndFiltered()
    {
        var resident = AddResident("res-visits", "Bilal");
        // This media row lets the visit's image id resolve to its server file name in later reads.
        using (var db = Db())
        {
            db.TbMedia.Add(new TbMedia { MediaId = "visit-photo", FolderPath = "media", ServerMediaName = "photo.jpg" });
            db.SaveChanges();
        }
        var id = InsertCheckpoint("res-visits", resident, "Guard Ali");
        var visit = new CheckpointVisitRequest
        {
            Id = Enc(id), Token = Enc("guard"), AccountId = Enc(resident.Account.ToString()), CheckpointId = Enc("gate-1"), ImageIds = { "visit-photo" },
            IsActive = true, IsVerified = true, PlateNumber = "LEA-1234", VehicleType = "Car", HasBeenTo = "Unit A-1",
            StartTime = "2026-12-02 09:00:00", EndTime = "2026-12-02 10:00:00"
        };
        Assert.True(Checkpoints.CheckpointVisit(visit, Admin).IsSuccess);

        // The visit read returns the image's server file name, the unit group's name as
        // SectorName, and the times in the form they were sent.
        var read = Checkpoints.GetVisiteCheckpointById(new CheckpointRequest { Id = Enc(id) }, Admin);
        Assert.Equal(("LEA-1234", "photo.jpg", "Sector of Bilal", "2026-12-02 09:00:00"), (read.PlateNumber, read.ImageNames.Single(), read.SectorName, read.StartTime));
        Assert.Equal("Unit A-1", Checkpoints.GetAllVisiteCheckpoints(new ResCheckpointLookupModel { AccountId = Enc(resident.Account.ToString()) }, Admin).VisitCheckpoints.Single().HasBeenTo);

        // The filter matches on residence, block, sector, account, owner type and a time window;
        // moving EndTime before the visit's start empties the result.
        var filter = new CheckpointVisitRequest
        {
            ResidenceId = Enc("res-visits"), BlockId = Enc(resident.Block.ToString()), SectorId = Enc(resident.Group.ToString()),
            AccountId = Enc(resident.Account.ToString()), AccountType = "Owner", StartTime = "2026-12-02 00:00:00", EndTime = "2026-12-03 00:00:00"
        };
        Assert.Equal(id, Checkpoints.GetAllVisiteFilterCheckpoints(filter, Admin).VisitCheckpoints.Single().Id);
        filter.EndTime = "2026-12-02 08:00:00";
        Assert.Empty(Checkpoints.GetAllVisiteFilterCheckpoints(filter, Admin).VisitCheckpoints);
    }

    [Fact]
    public void CommiteesKeepSectionsMembersAndResidencesAndAreDeactivated()
    {
        // Residence ids inside the committee go encoded, while the section id, member names and
        // Token go as plain text.
        var request = new CommiteeRequest
        {
            Token = "company-7", Name = "Board", IsActive = true,
            CommiteeSectionMembers = { new CommiteeSectionMembers { SectorId = "north", Members = { new CommiteeMembers { Name = "Sara", Role = "Chair" } } } },
            Residences = { new Residences { Id = Enc("res-commitee"), ResidenceType = "Society" } }
        };
        Assert.True(Commitees.InsertCommitee(request, Admin).IsSuccess);
        var listed = Commitees.GetAllCommitees(new ResCommiteeLookupModel { ResidenceId = Enc("res-commitee") }, Admin).Commitees.Single();
        Assert.Equal(("Board", "Sara", "res-commitee"), (listed.Name, listed.CommiteeSectionMembers.Single().Members.Single().Name, listed.Residences.Single().Id));

        // Updating with the encoded id adds a second member and swaps the residence, so the old
        // residence's list empties while the name stays.
        request.Id = Enc(listed.Id);
        request.CommiteeSectionMembers[0].Members.Add(new CommiteeMembers { Name = "Omar", Role = "Treasurer" });
        request.Residences[0].Id = Enc("res-commitee-2");
        Assert.True(Commitees.UpdateCommitee(request, Admin).IsSuccess);
        var read = Commitees.GetCommiteeById(new CommiteeLookupModel { Id = Enc(listed.Id) }, Admin);
        Assert.Equal(["Sara", "Omar"], read.CommiteeSectionMembers.Single().Members.Select(m => m.Name));
        Assert.Equal("Board", read.Name);
        Assert.Empty(Commitees.GetAllCommitees(new ResCommiteeLookupModel { ResidenceId = Enc("res-commitee") }, Admin).Commitees);

        // Delete only deactivates: the committee is still readable by id, with IsActive false.
        Assert.True(Commitees.DeleteCommitee(new CommiteeLookupModel { Id = Enc(listed.Id) }, Admin).IsSuccess);
        Assert.False(Commitees.GetCommiteeById(new CommiteeLookupModel { Id = Enc(listed.Id) }, Admin).IsActive);
    }

    /// <summary>
    /// The account goes encoded both as TransId and as the comment's AccountId, and each attachment
    /// and comment carries an empty ComplaintModel.
    /// </summary>
    private ComplaintRequest NewComplaint(int account, string title) => new()
    {
        TransId = Enc(account.ToString()), Title = title, ImageId = "complaint-photo", Description = "No light in the hall",
        CategoryValueId = "Lighting", NatureofComplaintValueId = "Repair",
        Attachments = { new ComplaintAttachments { FileId = "file-1", FileAlt = "hall", FilePath = "media/hall.jpg", ComplaintId = new ComplaintModel() } },
        Comments = { new ComplaintCommentslist { MaterialType = "text", AccountId = Enc(account.ToString()), Comment = "Since Monday", ComplaintId = new ComplaintModel() } }
    };

    [Fact]
    public void ComplaintsAreNumberedKeepTheirDocumentsAndAreDeleted()
    {
        var resident = AddResident("res-complaints", "Chen");
        using (var db = Db())
        {
            db.TbMedia.Add(new TbMedia { MediaId = "complaint-photo", FolderPath = "media", ServerMediaName = "hall.jpg" });
            db.SaveChanges();
            // Deleting every complaint first restarts the numbering, so the first insert gets
            // "CN", the current UTC year and 1, and the next insert gets 2.
            db.Complaints.ExecuteDelete();
        }
        Assert.True(Complaints.InsertComplaint(NewComplaint(resident.Account, "Hall light"), Admin).IsSuccess);
        var stored = Complaints.GetFiltterAllComplaints(new ComplaintRequest { Title = "Hall light" }, Admin).Complaints.Single();
        // A new complaint gets status Open and takes its ImageName from the media row.
        Assert.Equal(($"CN{DateTime.UtcNow.Year}1", "Open", "Lighting", "Repair", "hall.jpg"),
            (stored.ComplaintNo, stored.StatusValueId, stored.CategoryValueId, stored.NatureofComplaintValueId, stored.ImageName));
        // A complaint with a comment but no attachment is still stored, and its comment reads back
        // by id.
        var commentOnly = NewComplaint(resident.Account, "Door");
        commentOnly.Attachments.Clear();
        Assert.True(Complaints.InsertComplaint(commentOnly, Admin).IsSuccess);
        var door = Complaints.GetFiltterAllComplaints(new ComplaintRequest { Title = "Door" }, Admin).Complaints.Single();
        Assert.Equal(("CN" + DateTime.UtcNow.Year + 2, "Since Monday"), (door.ComplaintNo, Complaints.GetComplaintById(new ComplaintLookupModel { Id = Enc(door.Id) }, Admin).Comments.Single().Comment));

        var read = Complaints.GetComplaintById(new ComplaintLookupModel { Id = Enc(stored.Id) }, Admin);
        Assert.Equal(("file-1", "Since Monday", "Chen"), (read.Attachments.Single().FileId, read.Comments.Single().Comment, read.Comments.Single().AccountName));
        // With OtherParams Overview the document call answers the attachments and no comments.
        var overview = Complaints.GetComplaintDocById(new ComplaintDocLookupModel { ComplaintId = Enc(stored.Id), OtherParams = "Overview" }, Admin);
        Assert.Equal(("media/hall.jpg", 0), (overview.ComplaintAttachments.Single().FilePath, overview.ComplaintComments.Count));
        // The image lookup is sent the account id in its ResidenceId field and answers the
        // account's name and the type Owner.
        var image = Complaints.GetComplaintImageByAccountId(new ComplaintImageRequest { ResidenceId = Enc(resident.Account.ToString()) }, Admin);
        Assert.Equal(("complaint-photo", "Chen", "Owner"), (image.ImageId, image.AccountName, image.AccountType));

        // The update clears attachments and points its comment at the stored complaint, so the
        // complaint ends with a new title and status and two comments.
        var update = NewComplaint(resident.Account, "Hall light fixed");
        update.Id = Enc(stored.Id);
        update.StatusValueId = "Closed";
        update.Attachments.Clear();
        update.Comments[0].ComplaintId.Id = Enc(stored.Id);
        Assert.True(Complaints.UpdateComplaint(update, Admin).IsSuccess);
        read = Complaints.GetComplaintById(new ComplaintLookupModel { Id = Enc(stored.Id) }, Admin);
        Assert.Equal(("Hall light fixed", "Closed", 2), (read.Title, read.StatusValueId, read.Comments.Count));
        // An EndTime far in the past drops the complaint from the filtered list.
        Assert.Empty(Complaints.GetFiltterAllComplaints(new ComplaintRequest { Title = "Hall light", EndTime = "2000-01-01" }, Admin).Complaints);

        // After delete, a by-id read reports BadRequest.
        Assert.True(Complaints.DeleteComplaint(new ComplaintLookupModel { Id = Enc(stored.Id) }, Admin).IsSuccess);
        Assert.Equal(ErrorModel.BadRequest, Complaints.GetComplaintById(new ComplaintLookupModel { Id = Enc(stored.Id) }, Admin).Errors.Single());
    }

    [Fact]
    public void DashboardCountsWhatTheJobsStored()
    {
        var active = AddResident("res-dashboard", "Dina");
        AddResident("res-dashboard", "Eli", status: 0);
        // System totals are taken before the inserts and only their difference of one complaint is
        // checked, because the shared database also holds other tests' data.
        var all = Dashboard.SuperAdminProvider(new Empty(), Admin);
        InsertCheckpoint("res-dashboard", active, "Guard Ali");
        Assert.True(Complaints.InsertComplaint(NewComplaint(active.Account, "Lift"), Admin).IsSuccess);

        // For this residence: two accounts and two logins, one active and one inactive of each,
        // plus the one complaint and one checkpoint just added.
        var residence = Dashboard.ManagementAdminProvider(new DResidenceLookupModel { ResidenceId = Enc("res-dashboard") }, Admin);
        Assert.Equal((2, 1, 1, 2, 1, 1, 1, 1), (residence.TotalAccounts, residence.TotalActiveAccounts, residence.TotalInActiveAccounts,
            residence.TotalUsers, residence.TotalActiveUsers, residence.TotalInActiveUsers, residence.TotalComplaints, residence.TotalCheckpoint));
        Assert.Equal(all.TotalComplaints + 1, Dashboard.SuperAdminProvider(new Empty(), Admin).TotalComplaints);
        Assert.True(all.TotalAccounts >= 2 && all.TotalInActiveAccounts >= 1);
    }

    [Fact]
    public void AuthHelperRefusesMissingOrBadTokensAndRolesOutsideTheSet()
    {
        // Without a token, or with a malformed one, the complaint document call answers Forbidden
        // in Errors.
        var lookup = new ComplaintDocLookupModel { ComplaintId = Enc("none") };
        Assert.Equal(ErrorModel.Forbidden, Complaints.GetComplaintDocById(lookup).Errors.Single());
        Assert.Equal(ErrorModel.Forbidden, Complaints.GetComplaintDocById(lookup, Bearer("not-a-token")).Errors.Single());

        // A signed-in plain user is outside the committee roles: listing answers only Forbidden,
        // and insert includes it among its errors.
        AddUser("committee-user");
        var user = Bearer(server.SignIn("committee-user", Password));
        Assert.Equal(ErrorModel.Forbidden, Commitees.GetAllCommitees(new ResCommiteeLookupModel(), user).Errors.Single());
        Assert.Contains(ErrorModel.Forbidden, Commitees.InsertCommitee(new CommiteeRequest { Name = "Refused" }, user).Errors);
    }
}
