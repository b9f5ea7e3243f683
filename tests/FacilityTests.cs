/*
 * Drives the document banner, facility, facility booking and inquiry services end to end over the
 * shared in-process server, signing calls with the admin token. Each test inserts its own records
 * under residence ids that no other test here uses (31, 41, 42, 51, 61, 71). That keeps lists
 * filtered by residence down to the test's own rows, even though every class in the collection
 * writes to one database. Most tests run insert, update, read back, list, delete, then check the
 * record is gone. The last test shows that missing records come back as a reply message, while a
 * role refusal comes back as an RpcException.
 */
using Google.Protobuf;
using Grpc.Core;
using RMS.GrpcService;
using Xunit;
using static RMS.GrpcService.Tests.ServerFixture;

namespace RMS.GrpcService.Tests;

// Doc banners, facilities, facility bookings and inquiries, through their repositories.
[Collection("server")]
public class FacilityTests(ServerFixture server)
{
    /// <summary>
    /// A new Metadata is built on each access, carrying the token the fixture obtained once at
    /// startup.
    /// </summary>
    private Metadata Admin => Bearer(server.AdminToken);

    [Fact]
    public void DocBannersKeepTheirDocument()
    {
        var banners = new RpcDocBanner.RpcDocBannerClient(server.Channel);
        var bytes = ByteString.CopyFromUtf8("banner document");
        var id = banners.InsertDocBanner(new DocBannerRequest
            { ResidenceId = 31, Title = "Rules", DocName = "rules.pdf", DocContent = bytes, IsActive = true }, Admin).Id;

        // The update sends no DocName or DocContent, and the next two assertions show that the
        // stored name and bytes survive an update that omits them.
        Assert.True(banners.UpdateDocBanner(new DocBannerRequest { Id = id, ResidenceId = 31, Title = "House rules", IsActive = true }, Admin).IsSuccess);
        // The `is var b` pattern always matches, so it only packs the two fields into one tuple
        // for a single comparison.
        Assert.Equal(("House rules", "rules.pdf"), (banners.GetDocBannerById(new DocBannerLookupModel { Id = id }, Admin) is var b ? (b.Title, b.DocName) : default));
        // ByteString compares by content, so this checks that the bytes come back from the store
        // unchanged.
        Assert.Equal(bytes, banners.GetDocBannerDocById(new DocBannerDocLookupModel { Id = id }, Admin).DocContent);
        Assert.Contains(banners.GetAllDocBanners(new ResDocBannerLookupModel { ResidenceId = 31 }, Admin).DocBanners, d => d.Id == id);

        Assert.True(banners.DeleteDocBanner(new DocBannerLookupModel { Id = id }, Admin).IsSuccess);
        Assert.DoesNotContain(banners.GetAllDocBanners(new ResDocBannerLookupModel(), Admin).DocBanners, d => d.Id == id);
        // Reading a deleted banner raises no error; the reply comes back with the default Id of 0.
        Assert.Equal(0, banners.GetDocBannerById(new DocBannerLookupModel { Id = id }, Admin).Id);
    }

    [Fact]
    public void FacilitiesAreListedByResidence()
    {
        var facilities = new RpcFacility.RpcFacilityClient(server.Channel);
        var pool = facilities.InsertFacility(new FacilityRequest { ResidenceId = 41, Name = "Pool", Capacity = 10 }, Admin).Id;
        var gym = facilities.InsertFacility(new FacilityRequest { ResidenceId = 42, Name = "Gym" }, Admin).Id;

        Assert.True(facilities.UpdateFacility(new FacilityRequest { Id = pool, ResidenceId = 41, Name = "Pool", Capacity = 12 }, Admin).IsSuccess);
        Assert.Equal(12, facilities.GetFacilityById(new FacilityLookupModel { Id = pool }, Admin).Capacity);
        // Only the pool belongs to residence 41 and the gym went to 42, so a one-item exact match
        // proves the residence filter leaves the gym out.
        Assert.Equal([pool], facilities.GetAllFacilitiesByResidenceById(new ResidenceFacilityLookupModel { ResidenceId = 41 }, Admin).Facilities.Select(f => f.Id));
        // Superset rather than equality, because the unfiltered list also holds facilities that
        // other tests put into the shared database.
        Assert.Superset(new HashSet<int> { pool, gym }, facilities.GetAllFacilities(new Empty(), Admin).Facilities.Select(f => f.Id).ToHashSet());

        Assert.True(facilities.DeleteFacility(new FacilityLookupModel { Id = gym }, Admin).IsSuccess);
        Assert.DoesNotContain(facilities.GetAllFacilities(new Empty(), Admin).Facilities, f => f.Id == gym);
    }

    [Fact]
    public void FacilityBookingsAreFilteredAndTheirStatusUpdated()
    {
        var facility = new RpcFacility.RpcFacilityClient(server.Channel).InsertFacility(new FacilityRequest { ResidenceId = 51, Name = "Hall" }, Admin).Id;
        var bookings = new RpcFacilityBooking.RpcFacilityBookingClient(server.Channel);
        // A local factory, so both bookings share facility, residence 51 and slot 1 and differ
        // only in user and date.
        FacilityBookingRequest Booking(string user, string date) =>
            new() { FacilityId = facility, ResidenceId = 51, UserId = user, SlotId = 1, BookingDate = date };
        var first = bookings.InsertFacilityBooking(Booking("u1", "2027-01-10"), Admin).Id;
        var second = bookings.InsertFacilityBooking(Booking("u2", "2027-01-11"), Admin).Id;

        // The protobuf copy constructor clones the request, and setting Id on the clone turns the
        // new date into an update of the first booking.
        Assert.True(bookings.UpdateFacilityBooking(new FacilityBookingRequest(Booking("u1", "2027-01-12")) { Id = first }, Admin).IsSuccess);
        Assert.True(bookings.StatusUpdateFacilityBooking(new FacilityBookingRequest { Id = first, Status = 2 }, Admin).IsSuccess);
        var stored = bookings.GetFacilityBookingById(new FacilityBookingLookupModel { Id = first }, Admin);
        Assert.Equal(("2027-01-12", 2), (stored.BookingDate, stored.Status));

        // Both bookings of residence 51 come back in insertion order, first before second.
        Assert.Equal([first, second], bookings.GetAllFacilityBookings(new ResidenceFacilityBookingLookupModel { ResidenceId = 51 }, Admin).FacilityBookings.Select(b => b.Id));
        // The second booking never had its status changed and matches status 1, while the first
        // moved to 2 and drops out.
        Assert.Equal([second], bookings.GetAllFillterFacilityBookings(new FacilityBookingRequest { FacilityId = facility, Status = 1 }, Admin).FacilityBookings.Select(b => b.Id));
        // FacilityId and Status stay at 0 here and do not narrow the result, since the first
        // booking (status 2) is still found; only its updated date selects it.
        Assert.Equal([first], bookings.GetAllFillterFacilityBookings(new FacilityBookingRequest { BookingDate = "2027-01-12" }, Admin).FacilityBookings.Select(b => b.Id));
        Assert.Equal([second], bookings.GetUserFacilityBookingById(new UserFacilityBookingLookupModel { UserId = "u2" }, Admin).FacilityBookings.Select(b => b.Id));

        Assert.True(bookings.DeleteFacilityBooking(new FacilityBookingLookupModel { Id = second }, Admin).IsSuccess);
        // With the second booking deleted, only the first remains for residence 51.
        Assert.Equal([first], bookings.GetAllFacilityBookings(new ResidenceFacilityBookingLookupModel { ResidenceId = 51 }, Admin).FacilityBookings.Select(b => b.Id));
    }

    [Fact]
    public void InquiriesAreKept()
    {
        var inquiries = new RpcInquiry.RpcInquiryClient(server.Channel);
        var id = inquiries.InsertInquiry(new InquiryRequest { ResidenceId = 61, UserId = "u1", Subject = "Noise" }, Admin).Id;

        Assert.True(inquiries.UpdateInquiry(new InquiryRequest { Id = id, ResidenceId = 61, UserId = "u1", Subject = "Noise", Message = "At night" }, Admin).IsSuccess);
        Assert.Equal("At night", inquiries.GetInquiryById(new InquiryLookupModel { Id = id }, Admin).Message);
        Assert.Equal([id], inquiries.GetAllInquirys(new ResInquiryLookupModel { ResidenceId = 61 }, Admin).Inquirys.Select(i => i.Id));

        Assert.True(inquiries.DeleteInquiry(new InquiryLookupModel { Id = id }, Admin).IsSuccess);
        Assert.Empty(inquiries.GetAllInquirys(new ResInquiryLookupModel { ResidenceId = 61 }, Admin).Inquirys);
    }

    [Fact]
    public void UnknownRecordsAndUnlistedRolesAreRefused()
    {
        var bookings = new RpcFacilityBooking.RpcFacilityBookingClient(server.Channel);
        // Id 9999 is taken to be absent; a missing record yields a reply Message, not an
        // exception.
        Assert.Equal("Facility booking not found.", bookings.UpdateFacilityBooking(new FacilityBookingRequest { Id = 9999 }, Admin).Message);
        // Inserting a booking checks that its facility exists.
        Assert.Equal("Facility not found.", bookings.InsertFacilityBooking(new FacilityBookingRequest { FacilityId = 9999, BookingDate = "2027-01-01" }, Admin).Message);
        Assert.Equal("Inquiry not found.", new RpcInquiry.RpcInquiryClient(server.Channel).DeleteInquiry(new InquiryLookupModel { Id = 9999 }, Admin).Message);

        // A real facility lets the status and date checks below be reached instead of the
        // not-found ones.
        var facility = new RpcFacility.RpcFacilityClient(server.Channel).InsertFacility(new FacilityRequest { ResidenceId = 71 }, Admin).Id;
        var booking = bookings.InsertFacilityBooking(new FacilityBookingRequest { FacilityId = facility, BookingDate = "2027-02-01" }, Admin).Id;
        // Status 9 is outside the values the status update accepts.
        Assert.Equal("Unknown booking status.", bookings.StatusUpdateFacilityBooking(new FacilityBookingRequest { Id = booking, Status = 9 }, Admin).Message);
        // The booking date is parsed on update, and "soon" fails that parse.
        Assert.Equal("Invalid booking date.", bookings.UpdateFacilityBooking(new FacilityBookingRequest { Id = booking, FacilityId = facility, BookingDate = "soon" }, Admin).Message);

        // AddUser stores the account with the "User" role, which the banner insert does not admit.
        AddUser("banner-user");
        // Unlike the messages above, the role refusal surfaces as an RpcException carrying
        // PermissionDenied.
        var denied = Assert.Throws<RpcException>(() => new RpcDocBanner.RpcDocBannerClient(server.Channel)
            .InsertDocBanner(new DocBannerRequest(), Bearer(server.SignIn("banner-user", Password))));
        Assert.Equal(StatusCode.PermissionDenied, denied.StatusCode);
    }
}
