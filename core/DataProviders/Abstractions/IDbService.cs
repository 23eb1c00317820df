namespace ALDENO.DataProviders.Abstractions;

// The venue area only hands this to SafeRespondPersonalMessage; issues 4/5 write its members.
public interface IDbService
{
}
