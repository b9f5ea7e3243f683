// UnitService names this namespace; it holds no types that the services use.
namespace RMS.GrpcService.Infrastructure.Repositories.Contracts;
