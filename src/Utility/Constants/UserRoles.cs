namespace RMS.Utility.Constants;

public class UserRoles
{
    public const string SuperAdministrator = "SuperAdministrator";
    public const string Administrator = "Administrator";
    public const string ManagementAdmin = "ManagementAdmin";
    public const string UnitAdmin = "UnitAdmin";
    public const string User = "User";
    public const string Technician = "Technician";
    public const string SecurityGuard = "SecurityGuard";

    // Roles the app sign-ins put in the token, spelled as the Authorize attributes list them.
    public const string Guard = SecurityGuard;
    public const string GuardUser = SecurityGuard;
    public const string WorkerUser = Technician;
    public const string InhabitantUser = User;
    public const string InActiveAppUser = "InActiveAppUser";
    public const string WebInActiveAppUser = "WebInActiveAppUser";

    // Client kinds that Authenticate and RefreshToken answer with.
    public const string Users = "Users";
    public const string MobileUsers = "MobileUsers";
}
