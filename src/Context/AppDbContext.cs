/*
 * EF Core context over PostgreSQL through Npgsql, with one DbSet per stored table. It is built
 * either from injected options or, with no arguments, from the static ConnectionString, which is
 * how classes such as ComplaintModel open a short-lived context per call. OnModelCreating adds
 * soft-delete filters, foreign keys for media, owner and tenant links, cascade deletes for
 * committee and complaint children, and a seeded first administrator.
 */
using Microsoft.EntityFrameworkCore;
using RMS.GrpcService.DbModels;
using RMS.GrpcService.Entities;
using RMS.GrpcService.Models;
using RMS.Utility.Constants;

namespace RMS.GrpcService.Context;

public class AppDbContext : DbContext
{
    // Set once by Program at start, for the classes that open their own context.
    public static string ConnectionString { get; set; } = "";

    /// <summary>
    /// ConnectionString is read when the context is built, so it must already hold the connection
    /// string before the first parameterless context is created.
    /// </summary>
    public AppDbContext() : base(new DbContextOptionsBuilder<AppDbContext>().UseNpgsql(ConnectionString).Options)
    {
    }

    /// <summary>
    /// Used where the options come from outside, for example from dependency injection.
    /// </summary>
    public AppDbContext(DbContextOptions<AppDbContext> options) : base(options)
    {
    }

    public DbSet<RmsUser> RmsUsers { get; set; }
    public DbSet<Building> Buildings { get; set; }
    public DbSet<Apartment> Apartments { get; set; }
    public DbSet<RefreshToken> RefreshTokens { get; set; }
    public DbSet<Announcement> Announcements { get; set; }
    public DbSet<AnnouncementDocument> AnnouncementDocuments { get; set; }
    public DbSet<Owner> Owners { get; set; }
    public DbSet<Company> Companies { get; set; }
    public DbSet<DocBanner> DocBanners { get; set; }
    public DbSet<Facility> Facilities { get; set; }
    public DbSet<FacilityBooking> FacilityBookings { get; set; }
    public DbSet<Inquiry> Inquiries { get; set; }
    public DbSet<Slot> Slots { get; set; }
    public DbSet<Technician> Technicians { get; set; }
    public DbSet<TechnicianDocument> TechnicianDocuments { get; set; }
    public DbSet<Management> Managements { get; set; }
    public DbSet<Panic> Panics { get; set; }
    public DbSet<SerProvider> SerProviders { get; set; }
    public DbSet<Residence> Residences { get; set; }
    public DbSet<Parking> Parkings { get; set; }
    public DbSet<TbUser> TbUsers { get; set; }
    public DbSet<TblUserLogin> TblUserLogins { get; set; }
    public DbSet<TblUserRole> TblUserRoles { get; set; }
    public DbSet<TbUnit> TbUnits { get; set; }
    public DbSet<TbTowerBlock> TbTowerBlocks { get; set; }
    public DbSet<TbUnitType> TbUnitTypes { get; set; }
    public DbSet<TbUnitGr> TbUnitGrs { get; set; }
    public DbSet<TbResidence> TbResidences { get; set; }
    public DbSet<TbMedia> TbMedia { get; set; }
    public DbSet<CheckpointVisitModel> CheckpointVisits { get; set; }
    public DbSet<CommiteeModel> Commitees { get; set; }
    public DbSet<ResidencesModel> CommiteeResidences { get; set; }
    public DbSet<ComplaintModel> Complaints { get; set; }
    public DbSet<ComplaintDocAttachments> ComplaintAttachments { get; set; }
    public DbSet<ComplaintDocComment> ComplaintComments { get; set; }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // A deleted announcement or building leaves every query.
        modelBuilder.Entity<Announcement>().HasQueryFilter(x => !x.IsDeleted);
        // Reading deleted announcements or buildings needs IgnoreQueryFilters.
        modelBuilder.Entity<Building>().HasQueryFilter(x => !x.IsDeleted);

        // TbUser has three separate media links, each with its own foreign key column. WithMany()
        // with no argument gives TbMedia no collection back to users.
        modelBuilder.Entity<TbUser>().HasOne(x => x.NidMedia).WithMany().HasForeignKey(x => x.Nidfile);
        modelBuilder.Entity<TbUser>().HasOne(x => x.PassportMedia).WithMany().HasForeignKey(x => x.PassportFile);
        modelBuilder.Entity<TbUser>().HasOne(x => x.TinMedia).WithMany().HasForeignKey(x => x.TinFile);
        modelBuilder.Entity<TbUnitType>().HasOne(x => x.TbMedia).WithMany().HasForeignKey(x => x.MediaId);
        // Owner and tenant are two distinct links from TbUnit, and AccountModel.FindAsync reads
        // OwnerId and TenantId to label accounts. The conversion below writes UTC and reads values
        // back as stored.
        modelBuilder.Entity<TbUnit>().HasOne(x => x.Owner).WithMany().HasForeignKey(x => x.OwnerId);
        modelBuilder.Entity<TbUnit>().HasOne(x => x.Tenant).WithMany().HasForeignKey(x => x.TenantId);
        // Units are stamped with local and with UTC times; the database keeps UTC.
        modelBuilder.Entity<TbUnit>().Property(x => x.InactiveTime).HasConversion(x => x.ToUniversalTime(), x => x);

        // A committee's sections, members and residences, and a complaint's documents, go with it.
        modelBuilder.Entity<CommiteeModel>().HasMany(x => x.CommiteeSectionMembers).WithOne().IsRequired().OnDelete(DeleteBehavior.Cascade);
        // Removing a committee removes its residences at the database level, and sections remove
        // their members in the same way.
        modelBuilder.Entity<CommiteeModel>().HasMany(x => x.Residences).WithOne().IsRequired().OnDelete(DeleteBehavior.Cascade);
        modelBuilder.Entity<CommiteeSectionModel>().HasMany(x => x.Members).WithOne().IsRequired().OnDelete(DeleteBehavior.Cascade);
        // ComplaintId is a required navigation to the complaint, so attachments and comments are
        // deleted with their complaint.
        modelBuilder.Entity<ComplaintDocAttachments>().HasOne(x => x.ComplaintId).WithMany().IsRequired().OnDelete(DeleteBehavior.Cascade);
        modelBuilder.Entity<ComplaintDocComment>().HasOne(x => x.ComplaintId).WithMany().IsRequired().OnDelete(DeleteBehavior.Cascade);
        // These three members are not columns. ComplaintLookupModel fills AccountName and
        // AccountType after loading.
        modelBuilder.Entity<ComplaintDocComment>().Ignore(x => x.MaterialName).Ignore(x => x.AccountName).Ignore(x => x.AccountType);

        // The first account: it signs in once its default password is reset with ResetPassword.
        modelBuilder.Entity<RmsUser>().HasData(new RmsUser
        {
            Id = "00000000-0000-0000-0000-000000000001",
            Username = "superadmin",
            Email = "superadmin@localhost",
            UserPassword = RmsUser.HashPassword("superadmin"),
            UserRole = UserRoles.SuperAdministrator,
            Dob = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc),
            IsActive = true,
            IsDefaultPassword = true
        });
    }
}
