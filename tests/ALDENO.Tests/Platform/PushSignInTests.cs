using System.Net;
using ALDENO.Tests.Messages;

namespace ALDENO.Tests.Platform;

/// <summary>The push endpoint under real bearer sign-in (the Test environment signs every request in).</summary>
[Collection("bearer")]
public class PushSignInTests(BearerApi api)
{
    [Fact]
    public async Task PushNeedsASignedInCaller()
    {
        const string url = "/Push/send?title=Hi&body=x&pushType=Game&token=device-anonymous";
        Assert.Equal(HttpStatusCode.Unauthorized, (await api.Client().PostAsync(url, null)).StatusCode);
    }
}
