using ALDENO.DataProviders.Abstractions;

namespace ALDENO.DataProviders;

public class DbService : IDbService
{
}
