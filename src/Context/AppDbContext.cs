using Microsoft.EntityFrameworkCore;
using RMS.GrpcService.DbModels;
using RMS.GrpcService.Entities;
using RMS.GrpcService.Models;

namespace RMS.GrpcService.Context;

public class AppDbContext : DbContext
{
    // Set once by Program at start, for the classes that open their own context.
    public static string ConnectionString { get; set; } = "";

    public AppDbContext() : base(new DbContextOptionsBuilder<AppDbContext>().UseNpgsql(ConnectionString).Options)
    {
    }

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

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // A deleted announcement leaves every query.
        modelBuilder.Entity<Announcement>().HasQueryFilter(x => !x.IsDeleted);

        // The first account: it signs in once its default password is reset with ResetPassword.
        modelBuilder.Entity<RmsUser>().HasData(new RmsUser
        {
            Id = "00000000-0000-0000-0000-000000000001",
            Username = "superadmin",
            Email = "superadmin@localhost",
            UserPassword = "superadmin",
            UserRole = "SuperAdministrator",
            Dob = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc),
            IsActive = true,
            IsDefaultPassword = true
        });
    }
}
