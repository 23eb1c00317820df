/*
 * Checks the avatar upload endpoint end to end. A player posts a multipart file, and the player
 * card then gives the path where that image is served. A second upload removes the first. The
 * endpoint answers empty files, other players, admins and unknown players with their own status
 * codes.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace ALDENO.Tests.Players;

[Collection("api")]
public class ImagesTests(ApiFixture api)
{
    /// <summary>
    /// Wraps the bytes as the single form part named file, with the file name avatar.png; the
    /// served image is expected back as image/png.
    /// </summary>
    private static MultipartFormDataContent AvatarForm(byte[] bytes) =>
        new() { { new ByteArrayContent(bytes), "file", "avatar.png" } };

    [Fact]
    public async Task UploadedAvatarIsServedAtThePathTheCardGives()
    {
        var player = await PlayerSeed.AddAsync();
        var client = api.Client(player.Id);
        // The returned name of this first upload is kept only to check, at the end, that it is no
        // longer served.
        var first = await (await client.PostAsync("/Images/avatar", AvatarForm([1, 2, 3]))).Content.ReadFromJsonAsync<Guid>();
        // Sixteen fresh bytes from a new Guid, so the served content can only match this upload.
        var bytes = Guid.NewGuid().ToByteArray();

        var upload = await client.PostAsync("/Images/avatar", AvatarForm(bytes));
        var name = await upload.Content.ReadFromJsonAsync<Guid>();
        Assert.Equal(HttpStatusCode.OK, upload.StatusCode);

        var card = await api.Client().GetFromJsonAsync<JsonObject>($"/Players/{player.Id}");
        Assert.Equal($"Images/avatar/{name}", (string)card!["avatarPath"]!);
        // avatarPath comes without a leading slash, so one is added before requesting it.
        var image = await api.Client().GetAsync("/" + (string)card["avatarPath"]!);
        Assert.Equal("image/png", image.Content.Headers.ContentType!.MediaType);
        Assert.Equal(bytes, await image.Content.ReadAsByteArrayAsync());
        // The new avatar replaced the first one.
        Assert.Equal(HttpStatusCode.NotFound, (await api.Client().GetAsync($"/Images/avatar/{first}")).StatusCode);
    }

    [Fact]
    public async Task UploadNeedsAFileTheOwnerOrAnAdminAndAPlayer()
    {
        var player = await PlayerSeed.AddAsync();

        // An empty file gives 400. A caller 100000 past the owner's id gets 403. An Admin may
        // upload for the player through playerId, and an Admin naming an unknown player gets 404.
        Assert.Equal(HttpStatusCode.BadRequest, (await api.Client(player.Id).PostAsync("/Images/avatar", AvatarForm([]))).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden,
            (await api.Client(player.Id + 100000).PostAsync($"/Images/avatar?playerId={player.Id}", AvatarForm([1]))).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await api.Client(1, "Admin").PostAsync($"/Images/avatar?playerId={player.Id}", AvatarForm([1]))).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await api.Client(1, "Admin").PostAsync("/Images/avatar?playerId=987654321", AvatarForm([1]))).StatusCode);
    }
}
