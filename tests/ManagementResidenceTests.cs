/*
 * Drives the management, panic, service provider and residence services over the shared server.
 * Buildings and users are seeded straight into the database through the fixture helpers. These
 * services report failures through IsError, Status and Message in the reply, while a role refusal
 * throws instead. The InsertResidence helper finds a new residence's id by its name, so every
 * residence name used in the run must be unique. The tests check that referenced records must
 * exist and that stored documents survive updates that omit them. They also check that a
 * management cannot be deleted while a residence still refers to it.
 */
using Google.Protobuf;
using Grpc.Core;
using RMS.GrpcService.Entity;
using RMS.GrpcService.Model;
using Xunit;
using static RMS.GrpcService.Tests.ServerFixture;

namespace RMS.GrpcService.Tests;

// Management, panic alerts, service providers and residences, through the Implementation services.
[Collection("server")]
public class ManagementResidenceTests(ServerFixture server)
{
    /// <summary>
    /// Residence inserts check that UserId names an existing user, as the "nobody" request shows;
    /// this id is used as that existing account.
    /// </summary>
    private const string SeededUserId = "00000000-0000-0000-0000-000000000001";
    private Metadata Admin => Bearer(server.AdminToken);
    /// <summary>
    /// Each access builds a fresh client over the one shared channel.
    /// </summary>
    private RpcManagement.RpcManagementClient Managements => new(server.Channel);
    private RpcResidence.RpcResidenceClient Residences => new(server.Channel);
    private RpcSerProvider.RpcSerProviderClient Providers => new(server.Channel);

    /// <summary>
    /// The content is derived from the name, so reads can be checked against "content of " plus the
    /// file name.
    /// </summary>
    private static FileModel File(string name, string type) => new() { Name = name, DocType = type, Content = ByteString.CopyFromUtf8($"content of {name}") };

    private int InsertResidence(string name, int buildingId, int? managementId = null, int parkings = 0, int visitorParkings = 0)
    {
        // The two counts go into ConfigModel; the residence test shows they decide which P and V
        // parking entries exist.
        var request = new ResidenceRequest
        {
            ResidenceModel = new ResidenceModel { Name = name, UserId = SeededUserId, BuildingId = buildingId, ManagementId = managementId },
            File = File("deed.pdf", "Deed"),
            Configuration = new ConfigModel { ParkingCount = parkings, VisitorParkingCount = visitorParkings }
        };
        Assert.False(Residences.InsertResidence(request, Admin).IsError);
        // The new id is found by name: Single throws if no residence, or more than one, carries
        // this name in the shared database, so each caller passes a name no other test uses.
        return Residences.GetAllResidences(new Empty(), Admin).Residences.Single(r => r.Name == name).Id;
    }

    [Fact]
    public void ManagementKeepsItsDocumentAndIsNotDeletedWhileInUse()
    {
        var building = AddBuilding("Tower M");
        // BuildingId -1 matches no stored building, and the refusal comes back as Status 400 in
        // the reply, not as an exception.
        var refused = Managements.InsertManagement(new ManagementRequest { ManagementDoc = new ManagementModel { BuildingId = -1, Name = "X" } }, Admin);
        Assert.Equal((400, "Building with provided Id does not exists!"), (refused.Status, refused.Message));

        Assert.False(Managements.InsertManagement(new ManagementRequest { ManagementDoc = new ManagementModel { BuildingId = building, Name = "Syndic" }, File = File("contract.pdf", "Contract") }, Admin).IsError);
        var id = Managements.GetAllManagements(new Empty(), Admin).Managements.Single(m => m.Name == "Syndic").Id;
        // The update sends no File, yet the contract is still read back below, so the stored
        // document survives.
        Assert.False(Managements.UpdateManagement(new ManagementRequest { ManagementDoc = new ManagementModel { Id = id, BuildingId = building, Name = "Syndic 2" } }, Admin).IsError);
        var stored = Managements.GetManagementById(new ManagementLookupModel { Id = id }, Admin);
        Assert.Equal(("Syndic 2", "contract.pdf"), (stored.ManagementDoc.Name, stored.File.Name));
        // An unknown id returns a ManagementDoc whose Id is -1 instead of an error.
        Assert.Equal(-1, Managements.GetManagementById(new ManagementLookupModel { Id = -5 }, Admin).ManagementDoc.Id);

        // Documents are found by owner id and DocType; "Invoice" matches nothing stored, so File
        // comes back null.
        var contract = new ManagementDocLookUpModel { Id = id, DocType = "Contract" };
        Assert.Equal("content of contract.pdf", Managements.GetManagementDocById(contract, Admin).File.Content.ToStringUtf8());
        Assert.Null(Managements.GetManagementDocById(new ManagementDocLookUpModel { Id = id, DocType = "Invoice" }, Admin).File);
        var user = Bearer(server.SignIn(AddUser("management-reader").Username, Password));
        // A plain "User" account may not read management documents, and that refusal is raised as
        // PermissionDenied.
        Assert.Equal(StatusCode.PermissionDenied, Assert.Throws<RpcException>(() => Managements.GetManagementDocById(contract, user)).StatusCode);

        // Linking a residence to this management puts it in use, so the next delete is refused.
        var residence = InsertResidence("Managed residence", building, id);
        Assert.StartsWith("Management can not be deleted", Managements.DeleteManagement(new ManagementLookupModel { Id = id }, Admin).Message);
        Assert.False(Residences.DeleteResidence(new ResidenceLookupModel { Id = residence }, Admin).IsError);
        // Once the residence is gone the delete succeeds, and repeating it reports an error
        // because the management no longer exists.
        Assert.False(Managements.DeleteManagement(new ManagementLookupModel { Id = id }, Admin).IsError);
        Assert.True(Managements.DeleteManagement(new ManagementLookupModel { Id = id }, Admin).IsError);
    }

    [Fact]
    public void PanicsAreCheckedListedByStatusAndDeleted()
    {
        var panics = new RpcPanic.RpcPanicClient(server.Channel);
        var residence = InsertResidence("Panic residence", AddBuilding("Tower P"));

        // Panic types are checked against a known set: "Party" is refused while "Fire" and
        // "Medical" are accepted below, and the residence must exist too.
        Assert.Equal("Panic with provided Type does not exists!", panics.InsertPanic(new PanicRequest { PanicModel = new PanicModel { Type = "Party", ResidenceId = residence } }, Admin).Message);
        Assert.Equal("Residence with provided Id does not exists!", panics.InsertPanic(new PanicRequest { PanicModel = new PanicModel { Type = "Fire", ResidenceId = -1 } }, Admin).Message);
        // Status values 7 and 8 belong to no other panic in this file, so filtering on 7 finds
        // only the Fire alert.
        Assert.False(panics.InsertPanic(new PanicRequest { PanicModel = new PanicModel { Type = "Fire", ResidenceId = residence, Status = 7 } }, Admin).IsError);
        Assert.False(panics.InsertPanic(new PanicRequest { PanicModel = new PanicModel { Type = "Medical", ResidenceId = residence, Status = 8 } }, Admin).IsError);

        // Assert.Single also proves that no other panic shares status 7.
        var open = Assert.Single(panics.GetAllPanics(new PanicLookupModel { Status = 7 }, Admin).Panics);
        Assert.Equal("Fire", open.Type);
        Assert.False(panics.DeletePanic(new PanicLookupModel { Id = open.Id }, Admin).IsError);
        Assert.Empty(panics.GetAllPanics(new PanicLookupModel { Status = 7 }, Admin).Panics);
    }

    [Fact]
    public void ServiceProvidersAreFilteredByResidenceFeaturedAndType()
    {
        // Id defaults to 0 for inserts and updates pass the stored id; all providers sit in
        // residence 91, so the filters below see only these two.
        SerProviderRequest Provider(string name, bool featured, int type, int id = 0) =>
            new() { SerProviderModel = new SerProviderModel { Id = id, ResidenceId = 91, Name = name, IsFeatured = featured, ServiceType = type } };
        Assert.False(Providers.InsertSerProvider(Provider("Pipes", true, 1), Admin).IsError);
        Assert.False(Providers.InsertSerProvider(Provider("Sparks", false, 2), Admin).IsError);
        var all = Providers.GetAllSerProviders(new ResSerProviderLookupModel { ResidenceId = 91 }, Admin).SerProviders;
        var pipes = all.Single(p => p.Name == "Pipes").Id;

        Assert.False(Providers.UpdateSerProvider(Provider("Pipes & Co", true, 1, pipes), Admin).IsError);
        Assert.Equal("Pipes & Co", Providers.GetSerProviderById(new SerProviderLookupModel { Id = pipes }, Admin).SerProviderModel.Name);
        // With IsFeatured set only the featured provider remains, and its new name shows the
        // update took effect.
        Assert.Equal(["Pipes & Co"], Providers.GetAllSerProviders(new ResSerProviderLookupModel { ResidenceId = 91, IsFeatured = true }, Admin).SerProviders.Select(p => p.Name));
        // ServiceType 2 keeps only Sparks; filters left at their defaults do not narrow the list,
        // since the plain residence query returned both.
        Assert.Equal(["Sparks"], Providers.GetAllSerProviders(new ResSerProviderLookupModel { ResidenceId = 91, ServiceType = 2 }, Admin).SerProviders.Select(p => p.Name));

        Assert.False(Providers.DeleteSerProvider(new SerProviderLookupModel { Id = pipes }, Admin).IsError);
        // After deletion the lookup does not throw; the reply carries Status 400, IsError and the
        // not-exists message.
        var missing = Providers.GetSerProviderById(new SerProviderLookupModel { Id = pipes }, Admin).SerProviderModel;
        Assert.Equal((400, true, "ServiceProvider with provided Id does not exists!"), (missing.Status, missing.IsError, missing.Message));
        // Updating a deleted provider is also reported as an error.
        Assert.True(Providers.UpdateSerProvider(Provider("Gone", true, 1, pipes), Admin).IsError);
    }

    [Fact]
    public void ResidencesKeepTheirDocumentAndParkings()
    {
        var building = AddBuilding("Tower R");
        // Each refused request pairs one unknown reference with a valid one, so each message shows
        // which check failed.
        var unknownUser = new ResidenceRequest { ResidenceModel = new ResidenceModel { UserId = "nobody", BuildingId = building } };
        Assert.Equal("User with provided Id does not exists!", Residences.InsertResidence(unknownUser, Admin).Message);
        var unknownBuilding = new ResidenceRequest { ResidenceModel = new ResidenceModel { UserId = SeededUserId, BuildingId = -1 } };
        Assert.Equal("Building with provided Id does not exists!", Residences.InsertResidence(unknownBuilding, Admin).Message);

        // Inserted with 3 resident parkings and 1 visitor parking.
        var id = InsertResidence("Green court", building, parkings: 3, visitorParkings: 1);
        // The update lowers resident parkings from 3 to 2 and sends no File.
        var update = new ResidenceRequest
        {
            ResidenceModel = new ResidenceModel { Id = id, Name = "Green court", Address = "1 Main St", UserId = SeededUserId, BuildingId = building },
            Configuration = new ConfigModel { ParkingCount = 2, VisitorParkingCount = 1 }
        };
        Assert.False(Residences.UpdateResidence(update, Admin).IsError);
        var stored = Residences.GetResidenceById(new ResidenceLookupModel { Id = id });
        // Address and parking count come from the update, while the deed stored at insert survives
        // it.
        Assert.Equal(("1 Main St", 2, "deed.pdf"), (stored.ResidenceModel.Address, stored.Configuration.ParkingCount, stored.File.Name));
        Assert.Equal("content of deed.pdf", Residences.GetResidenceDocById(new ResidenceDocLookUpModel { Id = id, DocType = "Deed" }).File.Content.ToStringUtf8());

        var lookup = new ResidenceLookupModel { Id = id };
        // With the configuration now 2 resident and 1 visitor parking, the available list holds
        // V1, the list for users holds P1 and P2, and the full list counts 2 + 1 = 3.
        Assert.Equal(["V1"], Residences.GetResidenceAvailableParkingListById(lookup, Admin).Parkings.Select(p => p.Name));
        Assert.Equal(["P1", "P2"], Residences.GetResidenceAvailableParkingListForuserById(lookup, Admin).Parkings.Select(p => p.Name));
        Assert.Equal(3, Residences.GetResidenceAllParkingListById(lookup, Admin).Parkings.Count);

        Assert.False(Residences.DeleteResidence(lookup, Admin).IsError);
        Assert.DoesNotContain(Residences.GetAllResidences(new Empty(), Admin).Residences, r => r.Id == id);
        // Updating a deleted residence reports it as missing.
        Assert.Equal("Residence with provided Id does not exists!", Residences.UpdateResidence(update, Admin).Message);
    }
}
