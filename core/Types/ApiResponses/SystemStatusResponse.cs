/*
 * Carries whether the database is reachable and the server's current time.
 */
namespace ALDENO.Types.ApiResponses;

public class SystemStatusResponse
{
    public bool IsDatabaseAvailable { get; set; }
    public DateTime ServerTime { get; set; }
}
