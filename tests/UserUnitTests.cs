/*
 * Integration tests that drive the user and unit gRPC services over the shared server fixture's
 * channel, check each reply, and cross-check stored rows through a fresh database context from
 * Db(). Most calls carry the admin bearer token. The user test also signs in two other logins to
 * check who may update a user. The unit tests first seed a residence, a tower block and people
 * straight into the database, then insert units over gRPC and read them back through the list and
 * lookup calls. Each test uses its own residence ids, and its lookups filter by them.
 */
using Grpc.Core;
using RMS.GrpcService.Commons;
using RMS.GrpcService.Models;
using Xunit;
using static RMS.GrpcService.Tests.ServerFixture;

namespace RMS.GrpcService.Tests;

// Users and units, on the scaffold-style tables.
[Collection("server")]
public class UserUnitTests(ServerFixture server)
{
    /// <summary>
    /// These are rebuilt on every access: a new Metadata with the admin token, and a new client for
    /// each use of Users or Units, all over the one shared channel.
    /// </summary>
    private Metadata Admin => Bearer(server.AdminToken);
    private RpcUser.RpcUserClient Users => new(server.Channel);
    private RpcUnit.RpcUnitClient Units => new(server.Channel);

    /// <summary>
    /// Every user built here gets tower block 1, mobile "555" and the same NID expiry. Only the
    /// name and residence vary, and the email comes from the name, e.g. "Alice@localhost".
    /// </summary>
    private static UserRequest User(string name, string residence) =>
        new() { UserName = name, ResidenceId = residence, TowerBlockId = 1, MobileNo = "555", EmailAddress = $"{name}@localhost", NidcopyExpDate = "2030-01-31" };

    [Fact]
    public void UsersGetTheirLoginAndAreListedByResidence()
    {
        Assert.Equal(StaticResource.Success, Users.InsertUser(User("Alice", "RA"), Admin).Result);
        Assert.Equal(StaticResource.Success, Users.InsertUser(User("Bob", "RB"), Admin).Result);
        // Only Alice has residence RA, so the RA lookup on block 1 must return exactly one user,
        // or Assert.Single fails.
        var alice = Assert.Single(Users.GetAllResidentUsers(new ResidenceUserLookupModel { ResidenceIdFk = "RA", TowerBlockIdFk = 1 }, Admin).Users);
        using (var db = Db())
        {
            // Inserting a user also creates a login row tied to the new user id, whose LoginId
            // begins with that id and a slash, and a role row with UserRoleId 0.
            var login = db.TblUserLogins.Single(l => l.UserUnitId == alice.UserId);
            Assert.StartsWith($"{alice.UserId}/", login.LoginId);
            Assert.Equal(0, db.TblUserRoles.Single(r => r.UserLoginId == login.AccessId).UserRoleId);
        }

        // The copy constructor takes every field from the fresh request, and UserId and
        // TincopyExpNotApp are then set on top. The update renames the user to "Alice B", while
        // mobile and expiry keep the values User supplies.
        Assert.Equal(StaticResource.Success, Users.UpdateUser(new UserRequest(User("Alice B", "RA")) { UserId = alice.UserId, TincopyExpNotApp = true }, Admin).Result);
        var stored = Users.GetUserById(new UserLookupModel { UserId = alice.UserId }, Admin);
        Assert.Equal(("Alice B", "555", "2030-01-31", true), (stored.UserName, stored.MobileNo, stored.NidcopyExpDate, stored.TincopyExpNotApp));
        // No user has id -1, so the lookup answers Fail in its Result instead of raising an
        // RpcException.
        Assert.Equal(StaticResource.Fail, Users.GetUserById(new UserLookupModel { UserId = -1 }, Admin).Result);
        // A non-admin login whose Id isn't Alice's is refused with the access-denied message. The
        // next login has its Id set to Alice's UserId as text, and it may update her record.
        var other = Bearer(server.SignIn(AddUser("not-alice").Username, Password));
        Assert.Equal("SomeThing wrong: Access denied", Users.UpdateUser(new UserRequest(User("Mallory", "RA")) { UserId = alice.UserId }, other).Message);
        var self = Bearer(server.SignIn(AddUser("alice-login", u => u.Id = alice.UserId.ToString()).Username, Password));
        Assert.Equal(StaticResource.Success, Users.UpdateUser(new UserRequest(User("Alice C", "RA")) { UserId = alice.UserId }, self).Result);
        Assert.Contains(Users.GetAllUsers(new Empty(), Admin).Users, u => u.UserName == "Bob");

        // A second delete of the same id reports "not found" in Message, and an update after
        // deletion reports "Id is null". The double space in that text is part of the expected
        // string.
        Assert.Equal(StaticResource.Success, Users.DeleteUser(new UserLookupModel { UserId = alice.UserId }, Admin).Result);
        Assert.Equal($"Data with id {alice.UserId} not found", Users.DeleteUser(new UserLookupModel { UserId = alice.UserId }, Admin).Message);
        Assert.Equal("SomeThing wrong:  Id is null", Users.UpdateUser(new UserRequest(User("X", "RA")) { UserId = alice.UserId }, Admin).Message);
    }

    // Stores a residence, a tower block and an owner with a NID copy; answers the block's id and the owner's id.
    private (int Block, int Owner, int Tenant) Seed(string residence)
    {
        using var db = Db();
        db.TbResidences.Add(new TbResidence { ResidenceId = residence, ResidenceName = $"Residence {residence}" });
        db.TbMedia.Add(new TbMedia { MediaId = $"nid-{residence}", FolderPath = "media", ServerMediaName = "nid.png" });
        var block = new TbTowerBlock { TowerBlockName = "North", TowerBlockNumber = "1" };
        db.TbTowerBlocks.Add(block);
        var owner = new TbUser { Name = "Owner", Mobile = "111", Nidnumber = "N1", Nidfile = $"nid-{residence}", ResidenceId = residence };
        var tenant = new TbUser { Name = "Tenant", Mobile = "222", ResidenceId = residence };
        db.TbUsers.AddRange(owner, tenant);
        db.SaveChanges();
        return (block.TowerBlockId, owner.UserId, tenant.UserId);
    }

    private static UnitRequest Unit(string residence, int block, string key) =>
        new() { ResidenceId = residence, TowerBlockId = block, FloorNumber = 2, NumberOfBedroom = "3", Identity = key, SuperBuildArea = 90, VatRate = 5 };

    private UnitsList ListOf(string residence, int block) =>
        Units.GetUnitListById(new UnitListLookupModel { FkResidenceId = residence, TowerBlockId = block }, Admin);

    [Fact]
    public void UnitsAreInsertedSoldAndRented()
    {
        var (block, owner, tenant) = Seed("U1");
        // The unit type and group are saved directly so their generated ids can go into the
        // requests below. The type reuses the seeded NID media, so its media path comes out as
        // "/media/nid.png".
        var plan = new TbUnitType { UnitTypeName = "Flat", MediaId = "nid-U1" };
        var wing = new TbUnitGr { UnitGrName = "East wing" };
        using (var db = Db())
        {
            db.AddRange(plan, wing);
            db.SaveChanges();
        }
        // An empty unit list is answered with Fail.
        Assert.Equal(StaticResource.Fail, Units.InsertUnit(new UnitRequestList(), Admin).Result);
        Assert.Equal(StaticResource.Success, Units.InsertUnit(new UnitRequestList { Units = { new UnitRequest(Unit("U1", block, "A1")) { UnitGroupId = wing.UnitGrId }, Unit("U1", block, "A2") } }, Admin).Result);
        var a1 = ListOf("U1", block).Units.Single(u => u.Identity == "A1").UnitId;
        // This local function reads TypeCode from a fresh context each time, so the second read
        // sees what the service has stored since, not a tracked entity.
        short TypeCode() { using var db = Db(); return db.TbUnits.Single(u => u.UnitId == a1).TypeCode; }
        var typeCode = TypeCode();

        Assert.Equal(StaticResource.Success, Units.UpdateUnit(new UnitRequest(Unit("U1", block, "A1")) { UnitId = a1, OwnerId = owner, SoldStatus = true, UnitHold = false }, Admin).Result);
        Assert.Equal(StaticResource.Success, Units.UpdateTenantUnit(new UnitRequest(Unit("U1", block, "A1")) { UnitId = a1, OwnerId = owner, TenentId = tenant, SoldStatus = true, UnitHold = false, UnitType = plan.UnitTypeId }, Admin).Result);

        // Insertion gave A1 a nonzero TypeCode, and neither UpdateUnit nor UpdateTenantUnit
        // changed it.
        Assert.NotEqual(0, typeCode);
        Assert.Equal(typeCode, TypeCode());
        var unit = Units.GetUnitById(new UnitLookupModel { UnitId = a1 }, Admin);
        Assert.Equal((owner, tenant, true, 90.0, "/media/nid.png", wing.UnitGrId), (unit.OwnerId, unit.TenentId, unit.SoldStatus, unit.SuperBuildArea, unit.UnitTypeMediaPath, unit.UnitGroupId));
        var people = Units.GetOwnerAndTententUnitById(new UnitLookupModel { UnitId = a1 }, Admin);
        Assert.Equal(("Owner", "Tenant", "222"), (people.OwnerName, people.TenentName, people.TenentMobile));
        // This call is sent without the admin metadata. The owner has a Nidfile, so his path
        // resolves; the tenant has none, so TenentNidPath comes back as the empty string.
        var docs = Units.GetUnitDocById(new UnitDocLookUpModel { UnitId = a1 });
        Assert.Equal(("N1", "/media/nid.png", ""), (docs.OwnerNid, docs.OwnerNidPath, docs.TenentNidPath));
    }

    [Fact]
    public void UnitListsSelectByTheirFilters()
    {
        var (block, owner, _) = Seed("U2");
        Units.InsertUnit(new UnitRequestList { Units = { Unit("U2", block, "B1"), Unit("U2", block, "B2") } }, Admin);
        var all = ListOf("U2", block).Units;
        // The list returns the units in insert order, B1 then B2, with the block name, residence
        // name and VatRate 5 joined in.
        Assert.Equal(["B1", "B2"], all.Select(u => u.Identity));
        Assert.Equal(("North", "Residence U2", 5.0), (all[0].TowerBlockName, all[0].ResidenceName, all[0].VatRate));
        // This marks B1 as sold to the owner. Each sold or owner filter below must then return
        // only B1, while the plain resident list still returns both units.
        Units.UpdateUnit(new UnitRequest(Unit("U2", block, "B1")) { UnitId = all[0].UnitId, OwnerId = owner, SoldStatus = true, UnitHold = false }, Admin);

        var sold = new[] { "B1" };
        Assert.Equal(sold, Units.GetSoldUnitList(new ResidentUnitListLookupModel { FkResidenceId = "U2", TowerBlockId = block }, Admin).Units.Select(u => u.Identity));
        Assert.Equal(sold, Units.GetSoldUnitListById(new UnitListLookupModel { FkResidenceId = "U2", TowerBlockId = block }, Admin).Units.Select(u => u.Identity));
        Assert.Equal(sold, Units.GetSoldResidentUnitListById(new ResidentUnitListLookupModel { FkResidenceId = "U2", TowerBlockId = block }, Admin).Units.Select(u => u.Identity));
        Assert.Equal(sold, Units.GetResidentOwnerUnitListById(new ResidentUnitListOwnerLookupModel { FkResidenceId = "U2", TowerBlockId = block, OwnerId = owner }, Admin).Units.Select(u => u.Identity));
        Assert.Equal(2, Units.GetResidentUnitListById(new ResidentUnitListLookupModel { FkResidenceId = "U2", TowerBlockId = block }, Admin).Units.Count);
    }

    [Fact]
    public void UnitsAreDeletedOneByOneOrByBlock()
    {
        var (block, _, _) = Seed("U3");
        Units.InsertUnit(new UnitRequestList { Units = { Unit("U3", block, "C1"), Unit("U3", block, "C2"), Unit("U3", block, "C3") } }, Admin);
        // The first listed unit is taken as the one to delete twice.
        var c1 = ListOf("U3", block).Units[0].UnitId;

        Assert.Equal(StaticResource.Success, Units.DeleteUnit(new UnitLookupModel { UnitId = c1 }, Admin).Result);
        Assert.Equal($"Data with id {c1} not found", Units.DeleteUnit(new UnitLookupModel { UnitId = c1 }, Admin).Message);
        // DeleteAllUnit filters only on TowerBlockId, so it removes the two units left. Once the
        // block has no units, a repeat call answers Fail.
        Assert.Equal(StaticResource.Success, Units.DeleteAllUnit(new UnitListLookupModel { TowerBlockId = block }, Admin).Result);
        Assert.Empty(ListOf("U3", block).Units);
        Assert.Equal(StaticResource.Fail, Units.DeleteAllUnit(new UnitListLookupModel { TowerBlockId = block }, Admin).Result);
    }
}
