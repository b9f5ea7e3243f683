/*
 * Boots the gRPC server in memory against a freshly dropped test database, and gives every class
 * in the "server" collection one channel and one admin token. The constructor first points the
 * server's connection string at the test database and drops that database. It then starts the host
 * and completes the seeded account's forced password reset. The static helpers write users,
 * buildings and owners directly through AppDbContext, so tests can set up the rows that the RPCs
 * check for.
 */
using Grpc.Core;
using Grpc.Net.Client;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using RMS.GrpcService;
using RMS.GrpcService.Context;
using RMS.GrpcService.Models;
using Xunit;

namespace RMS.GrpcService.Tests;

// Starts the real server in process on a fresh test database and signs in as the seeded account.
public class ServerFixture : IDisposable
{
    public const string SeededUsername = "superadmin";
    public const string Password = "new-password";

    private readonly WebApplicationFactory<Program> _factory;

    public GrpcChannel Channel { get; }
    public string AdminToken { get; }

    public ServerFixture()
    {
        // In ASP.NET Core configuration this variable maps to ConnectionStrings:DefaultConnection,
        // so setting it makes the hosted server use the same database dropped here.
        var connection = Environment.GetEnvironmentVariable("ConnectionStrings__DefaultConnection")
                         ?? "Host=localhost;Port=5432;Database=rms_test;Username=rms;Password=rms";
        Environment.SetEnvironmentVariable("ConnectionStrings__DefaultConnection", connection);
        // EnsureDeleted drops the whole database, so a run starts without rows left by earlier
        // runs.
        using (var db = new AppDbContext(new DbContextOptionsBuilder<AppDbContext>().UseNpgsql(connection).Options))
            db.Database.EnsureDeleted();

        _factory = new WebApplicationFactory<Program>();
        // The test server's handler carries calls in memory, so no network port is opened.
        Channel = GrpcChannel.ForAddress(_factory.Server.BaseAddress,
            new GrpcChannelOptions { HttpHandler = _factory.Server.CreateHandler() });

        var auth = Auth;
        // The seeded account first answers with a reset demand instead of a token, so the password
        // is reset here, once for the collection, before signing in.
        var first = auth.Authenticate(new AuthenticationRequest { Username = SeededUsername, EncHashPassword = "superadmin" });
        Assert.Equal("Please reset your login password.", first.Message);
        Assert.True(auth.ResetPassword(new ResetPasswordRequest { Id = first.Id, EncHashPassword = "superadmin", NewEncPassword = Password }).IsSuccess);
        AdminToken = SignIn(SeededUsername, Password);
    }

    public RpcAuthentication.RpcAuthenticationClient Auth => new(Channel);

    public string SignIn(string username, string password)
    {
        var response = Auth.Authenticate(new AuthenticationRequest { Username = username, EncHashPassword = password });
        // Passing the message makes a failed sign-in report the server's reason.
        Assert.True(response.IsSuccess, response.Message);
        return response.Token;
    }

    public static Metadata Bearer(string token) => new() { { "Authorization", $"Bearer {token}" } };

    public static AppDbContext Db() => new();

    // Stores an account the way the user screens would, for the sign-in jobs to find.
    public static RmsUser AddUser(string username, Action<RmsUser>? set = null, int buildingId = 0)
    {
        // Hashing the shared Password constant lets SignIn and worker sign-in accept it for every
        // added user.
        var user = new RmsUser
        {
            Username = username, Email = $"{username}@localhost", UserPassword = RmsUser.HashPassword(Password), UserRole = "User",
            Dob = DateTime.UtcNow.Date, IsActive = true, BuildingId = buildingId
        };
        // Callers may change any field before the row is saved.
        set?.Invoke(user);
        using var db = Db();
        db.RmsUsers.Add(user);
        db.SaveChanges();
        return user;
    }

    public static int AddBuilding(string name)
    {
        using var db = Db();
        // A building needs an owner id, so an owner is stored first under its own context.
        var building = new Building { Name = name, OwnerId = AddOwner($"Owner of {name}"), IsActualOwner = true };
        db.Buildings.Add(building);
        db.SaveChanges();
        return building.Id;
    }

    public static Guid AddOwner(string name)
    {
        using var db = Db();
        var owner = new Owner { Id = Guid.NewGuid(), Name = name };
        db.Owners.Add(owner);
        db.SaveChanges();
        return owner.Id;
    }

    public void Dispose()
    {
        Channel.Dispose();
        _factory.Dispose();
    }
}

/// <summary>
/// Binding the name "server" makes xUnit create one ServerFixture for all classes in the collection
/// and run those classes one after another.
/// </summary>
[CollectionDefinition("server")]
public class ServerCollection : ICollectionFixture<ServerFixture>
{
}
