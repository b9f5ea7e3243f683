/*
 * Covers slots, slot availability and technicians over the shared server. Slots are tied to
 * facilities that each test creates. Availability is checked against bookings made through the
 * facility booking service. The technician tests cover registration with a photo and documents,
 * status moves between the pending, active and complete lists, reading back and removing stored
 * files, and which calls a worker sign-in token may make. Residence ids 81, 82 and 91 to 94 keep
 * each test's filtered lists to its own rows.
 */
using Google.Protobuf;
using Grpc.Core;
using RMS.GrpcService;
using Xunit;
using static RMS.GrpcService.Tests.ServerFixture;

namespace RMS.GrpcService.Tests;

[Collection("server")]
public class SlotTechnicianTests(ServerFixture server)
{
    private Metadata Admin => Bearer(server.AdminToken);
    private RpcSlot.RpcSlotClient Slots => new(server.Channel);
    private RpcTechnician.RpcTechnicianClient Technicians => new(server.Channel);

    /// <summary>
    /// Every facility gets the name "Court", so tests tell them apart only by the returned id.
    /// </summary>
    private int Facility(int residenceId) =>
        new RpcFacility.RpcFacilityClient(server.Channel).InsertFacility(new FacilityRequest { ResidenceId = residenceId, Name = "Court" }, Admin).Id;

    [Fact]
    public void SlotsBelongToTheirFacility()
    {
        // Both facilities sit in residence 81, so listing by facility and listing by residence
        // give different results below.
        int court = Facility(81), hall = Facility(81);
        var morning = Slots.InsertSlot(new SlotRequest { FacilityId = court, ResidenceId = 81, Name = "Morning", StartTime = "08:00", EndTime = "10:00" }, Admin).Id;
        var evening = Slots.InsertSlot(new SlotRequest { FacilityId = hall, ResidenceId = 81, Name = "Evening" }, Admin).Id;

        Assert.True(Slots.UpdateSlot(new SlotRequest { Id = morning, FacilityId = court, ResidenceId = 81, Name = "Early", StartTime = "07:00" }, Admin).IsSuccess);
        Assert.Equal(("Early", "07:00"), Slots.GetSlotById(new SlotLookupModel { Id = morning }, Admin) is var s ? (s.Name, s.StartTime) : default);
        // Only the morning slot belongs to the court.
        Assert.Equal([morning], Slots.GetAllSlotByFacilitieById(new SlotFacilityLookupModel { FacilityId = court }, Admin).Items.Select(i => i.Id));
        // Listing by residence returns both slots, in insertion order.
        Assert.Equal([morning, evening], Slots.GetAllSlots(new ResSlotLookupModel { ResidenceId = 81 }, Admin).Items.Select(i => i.Id));

        Assert.True(Slots.DeleteSlot(new SlotLookupModel { Id = evening }, Admin).IsSuccess);
        Assert.Equal([morning], Slots.GetAllSlots(new ResSlotLookupModel { ResidenceId = 81 }, Admin).Items.Select(i => i.Id));
        // A deleted slot cannot be updated, and this is reported in the reply message.
        Assert.Equal("Slot not found.", Slots.UpdateSlot(new SlotRequest { Id = evening }, Admin).Message);
    }

    [Fact]
    public void AvailabilityLeavesOutBookedSlots()
    {
        var court = Facility(82);
        // These slots carry no ResidenceId; availability is asked for by facility alone.
        var first = Slots.InsertSlot(new SlotRequest { FacilityId = court, Name = "First" }, Admin).Id;
        var second = Slots.InsertSlot(new SlotRequest { FacilityId = court, Name = "Second" }, Admin).Id;
        var bookings = new RpcFacilityBooking.RpcFacilityBookingClient(server.Channel);
        // This booking keeps its initial status and takes the first slot on 2027-03-01.
        bookings.InsertFacilityBooking(new FacilityBookingRequest { FacilityId = court, SlotId = first, BookingDate = "2027-03-01" }, Admin);
        var rejected = bookings.InsertFacilityBooking(new FacilityBookingRequest { FacilityId = court, SlotId = second, BookingDate = "2027-03-01" }, Admin).Id;
        // The second slot's booking is moved to status 3, and the check for the same day still
        // offers that slot, so a status 3 booking does not hold it.
        bookings.StatusUpdateFacilityBooking(new FacilityBookingRequest { Id = rejected, Status = 3 }, Admin);

        SlotCheckAvailabilityRequest On(string date) => new() { FacilityId = court, Date = date };
        // On the booked day only the second slot is offered; on the next day, with no bookings,
        // both are.
        Assert.Equal([second], Slots.GetAllSlotCheckAvailability(On("2027-03-01"), Admin).Items.Select(i => i.Id));
        Assert.Equal([first, second], Slots.GetAllSlotCheckAvailability(On("2027-03-02"), Admin).Items.Select(i => i.Id));
        // A date that does not parse yields an empty list rather than an error.
        Assert.Empty(Slots.GetAllSlotCheckAvailability(On("someday"), Admin).Items);
    }

    /// <summary>
    /// Content is the name plus " content", so each read can be matched to its file.
    /// </summary>
    private static TechnicianDoc Doc(string name) => new() { DocName = name, Content = ByteString.CopyFromUtf8(name + " content") };

    /// <summary>
    /// Every technician is registered with photo face.png and one document, licence.pdf.
    /// </summary>
    private int AddTechnician(string account, int residenceId) => Technicians.InsertTechnician(new TechnicianRequest
    {
        AccountId = account, ResidenceId = residenceId, Name = "Sam " + account, Skill = "Plumbing",
        PhotoName = "face.png", Photo = ByteString.CopyFromUtf8("photo bytes"), Documents = { Doc("licence.pdf") }
    }, Admin).Id;

    [Fact]
    public void TechniciansAreRegisteredViewedAndFiltered()
    {
        var id = AddTechnician("t-91", 91);
        var other = AddTechnician("t-92", 92);

        // The update sends one new document and no photo; the view below lists both documents in
        // order and keeps face.png, so documents are added and the photo survives.
        Assert.True(Technicians.UpdateTechnician(new TechnicianRequest { Id = id, AccountId = "t-91", ResidenceId = 91, Name = "Sam", Skill = "Wiring", Documents = { Doc("id.pdf") } }, Admin).IsSuccess);
        var stored = Technicians.GetTechnicianById(new TechnicianLookupModel { Id = id }, Admin);
        // Status is 1 after insert and update.
        Assert.Equal(("Wiring", "face.png", 1), (stored.Skill, stored.PhotoName, stored.Status));
        var view = Technicians.ViewTechnicianById(new TechnicianLookupModel { Id = id }, Admin);
        Assert.Equal(["licence.pdf", "id.pdf"], view.Documents.Select(d => d.DocName));
        Assert.Equal("id.pdf content", view.Documents[1].Content.ToStringUtf8());

        Assert.Superset(new HashSet<int> { id, other }, Technicians.GetAllTechnicians(new Empty(), Admin).Technicians.Select(t => t.Id).ToHashSet());
        // Skill and residence combine: residence 92 alone picks the other technician, and the
        // first one no longer has Plumbing anyway after its update to Wiring.
        Assert.Equal([other], Technicians.GetAllTechniciansFilter(new TechnicianRequest { Skill = "Plumbing", ResidenceId = 92 }, Admin).Technicians.Select(t => t.Id));
        // An account id alone is enough to pick one technician.
        Assert.Equal([id], Technicians.GetAllTechniciansFilter(new TechnicianRequest { AccountId = "t-91" }, Admin).Technicians.Select(t => t.Id));
    }

    [Fact]
    public void StatusMovesTechniciansBetweenLists()
    {
        var id = AddTechnician("t-93", 93);
        // Lists() joins the pending, active and complete lists for residence 93 as
        // "pending|active|complete", so one string shows which list holds the id.
        string In(TechniciansList list) => string.Join(",", list.Technicians.Select(t => t.Id));
        var lookup = new TechnicianLookupModel { ResidenceId = 93 };
        string Lists() => $"{In(Technicians.GetPendingTechnicianById(lookup, Admin))}|{In(Technicians.GetActiveTechnicianById(lookup, Admin))}|{In(Technicians.GetCompleteTechnicianById(lookup, Admin))}";
        // A newly registered technician appears only in the pending list.
        Assert.Equal($"{id}||", Lists());

        // Status 2 moves it to active and status 3 to complete; status 7 is refused with a
        // message.
        Assert.True(Technicians.StatusUpdateTechnician(new TechnicianRequest { Id = id, Status = 2 }, Admin).IsSuccess);
        Assert.Equal($"|{id}|", Lists());
        Technicians.StatusUpdateTechnician(new TechnicianRequest { Id = id, Status = 3 }, Admin);
        Assert.Equal($"||{id}", Lists());
        Assert.Equal("Unknown technician status.", Technicians.StatusUpdateTechnician(new TechnicianRequest { Id = id, Status = 7 }, Admin).Message);
    }

    [Fact]
    public void StoredFilesAreReadBackAndRemoved()
    {
        var id = AddTechnician("t-94", 94);
        var image = Technicians.GetTechnicianImageByAccountId(new TechnicianImageRequest { AccountId = "t-94" }, Admin);
        Assert.Equal(("face.png", "photo bytes"), (image.FileName, image.Content.ToStringUtf8()));
        // Files are read back by account id, not by technician id.
        var docs = Technicians.GetTechnicianDocByAccountId(new TechnicianImageRequest { AccountId = "t-94" }, Admin).Documents;
        Assert.Equal("licence.pdf content", Assert.Single(docs).Content.ToStringUtf8());

        // Here the lookup model's Id carries the document's own id, not the technician's.
        Assert.True(Technicians.DeleteTechnicianDocument(new TechnicianLookupModel { Id = docs[0].Id }, Admin).IsSuccess);
        Assert.Empty(Technicians.ViewTechnicianById(new TechnicianLookupModel { Id = id }, Admin).Documents);
        Assert.True(Technicians.DeleteTechnician(new TechnicianLookupModel { Id = id }, Admin).IsSuccess);
        // A deleted technician comes back with Id 0, and deleting it again reports it as missing.
        Assert.Equal(0, Technicians.GetTechnicianById(new TechnicianLookupModel { Id = id }, Admin).Id);
        Assert.Equal("Technician not found.", Technicians.DeleteTechnician(new TechnicianLookupModel { Id = id }, Admin).Message);
    }

    [Fact]
    public void TechnicianRoleMayUpdateStatusButNotRegister()
    {
        var buildingId = AddBuilding("Tower T");
        // The user gets the building id of Tower T, which the worker sign-in below names by
        // building name.
        AddUser("repair-worker", null, buildingId);
        // Worker sign-in takes the building name along with username and password, and its token,
        // not the admin one, signs the two calls below.
        var token = server.Auth.AppWorkerAuthenticate(new AuthenticationRequest
            { Username = "repair-worker", EncHashPassword = Password, BuildingName = "Tower T", TokenValue = "d", DeviceType = "android" }).Token;

        // Registering a technician with this token is refused with PermissionDenied.
        var denied = Assert.Throws<RpcException>(() => Technicians.InsertTechnician(new TechnicianRequest(), Bearer(token)));
        Assert.Equal(StatusCode.PermissionDenied, denied.StatusCode);
        // The status update passes the role check and reaches the lookup, so the reply carries the
        // not-found message instead of throwing.
        Assert.Equal("Technician not found.", Technicians.StatusUpdateTechnician(new TechnicianRequest { Id = 9999, Status = 2 }, Bearer(token)).Message);
    }
}
