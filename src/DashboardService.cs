/*
 * Serves dashboard totals over gRPC. SuperAdminProvider returns account, user, complaint and
 * maintenance-invoice counts from AccountModelProvider and takes no filter.
 * ManagementAdminProvider returns counts for one residence by combining AccountModel totals with a
 * checkpoint count from CheckpointModel. Both handlers check the caller's headers first and turn
 * any exception into a BadRequest reply with an empty token.
 */
using Grpc.Core;
using RMS.GrpcService.Context;
using Microsoft.IdentityModel.Tokens;
using RMS.Utility.Models;
using RMS.GrpcService.Helper;
using Microsoft.AspNetCore.Authorization;

namespace RMS.GrpcService.Services
{
    public class DashboardService : RpcDashboard.RpcDashboardBase
    {
        public DashboardService(AppDbContext db, AuthConfig authConfig) : base() { }
        /// <summary>
        /// The header check passes no role set, so IsAuthorizedByHeaders applies its default role
        /// handling.
        /// </summary>
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin")]
        public override async Task<SuperAdminResponse> SuperAdminProvider(Empty request, ServerCallContext context)
        {
            try
            {
                var auth = await AuthHelper.IsAuthorizedByHeaders(context);
                if (!auth.IsAuthorized)
                {
                    return new SuperAdminResponse
                    {
                        Token = request.Token,
                        Errors = { ErrorModel.Forbidden },
                        GoTo = false
                    };
                }
                var account = new AccountModelProvider();
                // The argument is true only when there is no call context, matching the
                // isByPassGoTo flag used by the other services.
                var accountModel = await account.SuperAdminProvider(context == null);
                // The counts are copied as returned, with no clamping; the residence dashboard
                // below clamps its counts.
                return new SuperAdminResponse
                {
                    Token = request.Token,
                    AccessToken = auth.AccessToken,
                    TotalAccounts = accountModel.TotalAccounts,
                    TotalActiveAccounts = accountModel.TotalActiveAccounts,
                    TotalInActiveAccounts = accountModel.TotalInActiveAccounts,
                    TotalUsers = accountModel.TotalUsers,
                    TotalActiveUsers = accountModel.TotalActiveUsers,
                    TotalInActiveUsers = accountModel.TotalInActiveUsers,
                    TotalComplaints = accountModel.TotalComplaints,
                    TotalMaintainanceInvoice = accountModel.TotalMaintainanceInvoice,
                    Errors = { ErrorModel.NothingFound },
                    GoTo = false
                };
            }
            catch
            {
                return new SuperAdminResponse
                {
                    Token = string.Empty,
                    Errors = { ErrorModel.BadRequest },
                    GoTo = false
                };
            }
        }
        /// <summary>
        /// Builds the residence dashboard. The account totals and the checkpoint total come from
        /// two separate queries on the same residence.
        /// </summary>
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin")]
        public override async Task<ManagementAdminResponse> ManagementAdminProvider(DResidenceLookupModel request, ServerCallContext context)
        {
            try
            {
                var auth = await AuthHelper.IsAuthorizedByHeaders(context);
                if (!auth.IsAuthorized)
                {
                    return new ManagementAdminResponse
                    {
                        Token = request.Token,
                        Errors = { ErrorModel.Forbidden },
                        GoTo = false
                    };
                }
                var account = new AccountModel();
                // The residence id is decrypted separately for each of the two queries, but both
                // start from the same encrypted request field. A decrypt failure in either one
                // ends in the BadRequest catch.
                var accountModel = await account.ManagementAdminProvider(
                    PRIRIMEX.SERVICE.Cipher.Decrypt(request.ResidenceId),
                    isByPassGoTo: context == null);
                 var checkpoint = new CheckpointModel();
                var checkpointModel = await checkpoint.CheckpointTotalCount(
                    PRIRIMEX.SERVICE.Cipher.Decrypt(request.ResidenceId),
                    isByPassGoTo: context == null);
                // Each total is clamped at zero: a count of -1 is sent as 0, and positive counts
                // pass unchanged. This reply has TotalCheckpoint but no maintenance-invoice total.
                return new ManagementAdminResponse
                {
                    Token = request.Token,
                    AccessToken = auth.AccessToken,
                    TotalAccounts = accountModel.TotalAccounts>0?accountModel.TotalAccounts:0,
                    TotalActiveAccounts = accountModel.TotalActiveAccounts > 0 ? accountModel.TotalActiveAccounts : 0,
                    TotalInActiveAccounts = accountModel.TotalInActiveAccounts > 0 ? accountModel.TotalInActiveAccounts : 0,
                    TotalUsers = accountModel.TotalUsers > 0 ? accountModel.TotalUsers : 0,
                    TotalActiveUsers = accountModel.TotalActiveUsers > 0 ? accountModel.TotalActiveUsers : 0,
                    TotalInActiveUsers = accountModel.TotalInActiveUsers > 0 ? accountModel.TotalInActiveUsers : 0,
                    TotalComplaints = accountModel.TotalComplaints > 0 ? accountModel.TotalComplaints : 0,
                    TotalCheckpoint = checkpointModel.TotalCheckpoint > 0 ? checkpointModel.TotalCheckpoint : 0,
                    Errors = { ErrorModel.NothingFound },
                    GoTo = false
                };
            }
            catch
            {
                return new ManagementAdminResponse
                {
                    Token = string.Empty,
                    Errors = { ErrorModel.BadRequest },
                    GoTo = false
                };
            }
        }


    }
}
