namespace RMS.Utility.Constants;

// The name under which the repository-backed services spell the same role constants.
public class UserRole : UserRoles
{
}
