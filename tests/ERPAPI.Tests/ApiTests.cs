/*
 * End-to-end tests that drive the API over HTTP through WebApplicationFactory, with one client and
 * one database shared by every test in the class. Each test makes its own products, users and
 * subscriptions with random slugs and emails, so leftover rows never collide, and list checks
 * filter to the test's own ids. The Call, Ok and Error helpers encode the answer convention: HTTP
 * 200 with a success flag plus either responseData or errorData, whose code carries the real
 * status.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using ERPAPI;
using Microsoft.AspNetCore.Mvc.Testing;

namespace ERPAPI.Tests;

/// <summary>Each job through HTTP on the service that Program.Main starts on PostgreSQL (DBMS_CONNECTION).</summary>
public sealed class ApiTests(WebApplicationFactory<Program> factory) : IClassFixture<WebApplicationFactory<Program>>
{
    private readonly HttpClient client = factory.CreateClient();

    [Fact]
    public async Task ValueThatDoesNotBind_AnswersValidationFailedThroughFilter()
    {
        // A route value that cannot bind to a Guid is the one case here answered with HTTP 400
        // itself, and the body names the failing parameter in errors.
        var response = await client.GetAsync("/api/subscription/not-a-guid");

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        var body = await response.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("Validation failed", body.GetProperty("message").GetString());
        Assert.Equal("subscriptionId", body.GetProperty("errors")[0].GetProperty("field").GetString());
    }

    [Fact]
    public async Task Products_CreateListGetUpdateDelete()
    {
        var slug = NewSlug();
        var created = await Ok(HttpMethod.Post, "/api/product",
            new { slug, name = "Alpha", usesClientSeats = true, usesHubRevalidation = false, iconId = "a1" });
        var id = created.GetProperty("id").GetString();

        // Reusing the slug is refused with code 409.
        await Error(409, HttpMethod.Post, "/api/product", new { slug, name = "Again" });
        Assert.Contains((await Ok(HttpMethod.Get, "/api/product")).EnumerateArray(), p => p.GetProperty("id").GetString() == id);

        // The name comes back trimmed, and the whitespace-only iconId comes back as null.
        var updated = await Ok(HttpMethod.Put, $"/api/product/{id}",
            new { name = " Alpha 2 ", usesClientSeats = false, usesHubRevalidation = true, iconId = " " });
        Assert.Equal("Alpha 2", updated.GetProperty("name").GetString());
        Assert.Equal(JsonValueKind.Null, updated.GetProperty("iconId").ValueKind);
        await Error(400, HttpMethod.Put, $"/api/product/{id}", new { name = "" });

        // Gives the product a license field and a policy, so the delete below has dependents to
        // remove.
        await Ok(HttpMethod.Put, $"/api/product/{id}/custom-license-fields", new { fields = new[] { new { key = "k", label = "K" } } });
        await Ok(HttpMethod.Put, $"/api/product-hub-license-policy/{id}", new { revalidationIntervalHours = 1, gracePeriodHours = 0 });
        Assert.True((await Ok(HttpMethod.Delete, $"/api/product/{id}")).GetBoolean());
        await Error(404, HttpMethod.Get, $"/api/product/{id}");
        // Reads the database directly to confirm the fields and the policy went with the product.
        Assert.Empty(Program.DBAccess.ProductCustomLicenseField.ListByProduct(Guid.Parse(id!)));
        Assert.Null(Program.DBAccess.ProductHubLicensePolicy.FindByIdProduct(Guid.Parse(id!)));
    }

    [Fact]
    public async Task CustomLicenseFields_ReplaceAndList()
    {
        var id = await NewProduct(false);
        var url = $"/api/product/{id}/custom-license-fields";
        var saved = await Ok(HttpMethod.Put, url, new
        {
            fields = new[] { new { key = "region", label = "Region", isRequired = true }, new { key = "tier", label = "Tier", isRequired = false } }
        });
        // Fields come back in the order sent, which SortOrder records.
        Assert.Equal(["region", "tier"], saved.EnumerateArray().Select(f => f.GetProperty("key").GetString()));

        // Keys that differ only in case count as duplicates, so this replace is refused and the
        // earlier region and tier fields stay.
        await Error(400, HttpMethod.Put, url, new { fields = new[] { new { key = "a", label = "A" }, new { key = "A", label = "B" } } });
        var onProduct = (await Ok(HttpMethod.Get, $"/api/product/{id}")).GetProperty("customLicenseFields");
        Assert.Equal(["region", "tier"], onProduct.EnumerateArray().Select(f => f.GetProperty("key").GetString()));

        // A successful replace drops every earlier field, leaving only the one sent.
        await Ok(HttpMethod.Put, url, new { fields = new[] { new { key = "seat-code", label = "Seat code" } } });
        Assert.Equal("seat-code", Assert.Single((await Ok(HttpMethod.Get, url)).EnumerateArray()).GetProperty("key").GetString());
        // An unknown product answers 404 rather than an empty list.
        await Error(404, HttpMethod.Get, $"/api/product/{Guid.NewGuid()}/custom-license-fields");
    }

    [Fact]
    public async Task HubLicensePolicy_SaveGetList()
    {
        var id = await NewProduct(false);
        var other = await NewProduct(false);
        var url = $"/api/product-hub-license-policy/{id}";
        // An existing product without a policy gives a different 404 message from an unknown
        // product, as checked at the end.
        await Error(404, HttpMethod.Get, url, message: "Product hub license policy not found.");

        await Ok(HttpMethod.Put, url, new { revalidationIntervalHours = 24, gracePeriodHours = 72 });
        await Ok(HttpMethod.Put, $"/api/product-hub-license-policy/{other}", new { revalidationIntervalHours = 1, gracePeriodHours = 0 });
        // A second save for the same product overwrites the first, so 12/6 replaces 24/72.
        await Ok(HttpMethod.Put, url, new { revalidationIntervalHours = 12, gracePeriodHours = 6 });
        // An interval of 0 is refused and leaves 12/6 in place.
        await Error(400, HttpMethod.Put, url, new { revalidationIntervalHours = 0, gracePeriodHours = 6 });

        var policy = await Ok(HttpMethod.Get, url);
        Assert.Equal((12, 6), (policy.GetProperty("revalidationIntervalHours").GetInt32(), policy.GetProperty("gracePeriodHours").GetInt32()));
        var listed = (await Ok(HttpMethod.Get, "/api/product-hub-license-policy")).EnumerateArray()
            .Select(p => p.GetProperty("idProduct").GetString());
        // Other tests add policies too, so only this test's two products are counted.
        Assert.Equal(2, listed.Count(idProduct => idProduct == id || idProduct == other));
        await Error(404, HttpMethod.Get, $"/api/product-hub-license-policy/{Guid.NewGuid()}", message: "Product not found.");
    }

    [Fact]
    public async Task Subscriptions_CreateListGetUpdateDelete_LicenseCheckedAgainstProduct()
    {
        var idProduct = await NewProduct(true);
        await Ok(HttpMethod.Put, $"/api/product/{idProduct}/custom-license-fields", new
        {
            fields = new[] { new { key = "region", label = "Region", isRequired = true }, new { key = "tier", label = "Tier", isRequired = false } }
        });

        // Subscriptions are created with PUT on the collection. Seats are needed because this
        // product uses client seats, and region because it is required.
        var created = await Ok(HttpMethod.Put, "/api/subscription",
            new { idProduct, subscriptionLicense = new { clientSeats = 5, customFields = new { region = "EU" } } });
        var id = created.GetProperty("id").GetString();
        Assert.Equal("EU", created.GetProperty("subscriptionLicense").GetProperty("customFields").GetProperty("region").GetString());
        // Leaving out clientSeats for a product that uses seats fails validation.
        await Error(400, HttpMethod.Put, "/api/subscription", new { idProduct, subscriptionLicense = new { customFields = new { region = "EU" } } });
        // An unknown product on create answers 400, not 404.
        await Error(400, HttpMethod.Put, "/api/subscription", new { idProduct = Guid.NewGuid() }, "Product not found.");

        // The update replaces both the seats and the whole custom field map.
        await Ok(HttpMethod.Put, $"/api/subscription/{id}",
            new { subscriptionLicense = new { clientSeats = 9, customFields = new { region = "US", tier = "gold" } } });
        var license = (await Ok(HttpMethod.Get, $"/api/subscription/{id}")).GetProperty("subscriptionLicense");
        Assert.Equal((9, "gold"), (license.GetProperty("clientSeats").GetInt32(), license.GetProperty("customFields").GetProperty("tier").GetString()));
        Assert.Contains((await Ok(HttpMethod.Get, "/api/subscription")).EnumerateArray(), s => s.GetProperty("id").GetString() == id);

        var withoutSeats = await NewProduct(false);
        // Seats sent for a seatless product are dropped and read back as null.
        var seatless = await Ok(HttpMethod.Put, "/api/subscription", new { idProduct = withoutSeats, subscriptionLicense = new { clientSeats = 3 } });
        Assert.Equal(JsonValueKind.Null, seatless.GetProperty("subscriptionLicense").GetProperty("clientSeats").ValueKind);

        // The product cannot be deleted while a subscription refers to it, which gives 409. Once
        // the subscription is gone, the product delete succeeds.
        await Error(409, HttpMethod.Delete, $"/api/product/{idProduct}");
        Assert.True((await Ok(HttpMethod.Delete, $"/api/subscription/{id}")).GetBoolean());
        await Error(404, HttpMethod.Get, $"/api/subscription/{id}");
        await Ok(HttpMethod.Delete, $"/api/product/{idProduct}");
    }

    [Fact]
    public async Task Permissions_GrantListRevoke()
    {
        var idSubscription = await NewSubscription();
        var first = await NewUser();
        var second = await NewUser();
        var url = $"/api/subscription/{idSubscription}/permissions";

        // The grant answers with the saved access, at level 3.
        Assert.Equal(3, (await Ok(HttpMethod.Put, url, new { idUser = first, accessLevel = 3 })).GetProperty("accessLevel").GetInt32());
        await Ok(HttpMethod.Put, url, new { idUser = second, accessLevel = 1 });
        // Granting the same user again changes the level to 5 instead of adding a row, which the
        // count of 2 below confirms.
        await Ok(HttpMethod.Put, url, new { idUser = first, accessLevel = 5 });
        await Error(400, HttpMethod.Put, url, new { idUser = first, accessLevel = 9 }, "Access level must be between 1 and 5.");
        await Error(404, HttpMethod.Put, url, new { idUser = Guid.NewGuid(), accessLevel = 1 }, "User not found.");
        // An empty user id is rejected as a bad request rather than looked up.
        await Error(400, HttpMethod.Put, url, new { idUser = Guid.Empty, accessLevel = 1 });

        var listed = (await Ok(HttpMethod.Get, url)).EnumerateArray().ToList();
        Assert.Equal(2, listed.Count);
        Assert.Equal(5, listed.Single(a => a.GetProperty("idUser").GetString() == first).GetProperty("accessLevel").GetInt32());

        Assert.True((await Ok(HttpMethod.Delete, $"{url}/{first}")).GetBoolean());
        // Revoking a second time finds no row and answers 404 with its own message.
        await Error(404, HttpMethod.Delete, $"{url}/{first}", message: "Permission not found for this user and subscription.");
        Assert.Single((await Ok(HttpMethod.Get, url)).EnumerateArray());
    }

    [Fact]
    public async Task Users_CreateFindReplacePasswordDelete()
    {
        var email = $"{NewSlug()}@example.test";
        var created = await Ok(HttpMethod.Put, "/api/user", new { email, password = "s3cret", userData = "Ann" });
        var id = created.GetProperty("id").GetString();
        // The created user comes back without any passwordHash property.
        Assert.False(created.TryGetProperty("passwordHash", out _));
        // Call is used here because only the failed success flag is asserted, not an error code.
        var taken = await Call(HttpMethod.Put, "/api/user", new { email, password = "other" });
        Assert.False(taken.GetProperty("success").GetBoolean());

        Assert.Equal("Ann", (await Ok(HttpMethod.Get, $"/api/user/email/{email}")).GetProperty("userData").GetString());
        var hash = Program.DBAccess.User.Get(Guid.Parse(id!))!.PasswordHash;
        // The stored hash does not contain the plain password.
        Assert.DoesNotContain("s3cret", hash);

        Assert.True((await Ok(HttpMethod.Put, $"/api/user/replacepassword/{id}", new { password = "n3w" })).GetBoolean());
        // Replacing the password changes the stored hash.
        Assert.NotEqual(hash, Program.DBAccess.User.Get(Guid.Parse(id!))!.PasswordHash);
        await Error(400, HttpMethod.Put, $"/api/user/replacepassword/{id}", new { password = " " }, "Password is required.");

        var idSubscription = await NewSubscription();
        // Gives the user an access row, so the delete below has something to cascade.
        await Ok(HttpMethod.Put, $"/api/subscription/{idSubscription}/permissions", new { idUser = id, accessLevel = 2 });
        Assert.True((await Ok(HttpMethod.Delete, $"/api/user/{id}")).GetBoolean());
        await Error(404, HttpMethod.Get, $"/api/user/id/{id}", message: "User not found.");
        // After the user is deleted, the access row is gone from the subscription's permission
        // list.
        Assert.Empty((await Ok(HttpMethod.Get, $"/api/subscription/{idSubscription}/permissions")).EnumerateArray());
    }

    [Fact]
    public async Task UserSubscriptions_ListWithAccessLevel()
    {
        var user = await NewUser();
        var first = await NewSubscription();
        var second = await NewSubscription();
        await Ok(HttpMethod.Put, $"/api/subscription/{first}/permissions", new { idUser = user, accessLevel = 2 });
        await Ok(HttpMethod.Put, $"/api/subscription/{second}/permissions", new { idUser = user, accessLevel = 4 });

        var listed = (await Ok(HttpMethod.Get, $"/api/user/{user}/subscriptions")).EnumerateArray()
            .ToDictionary(a => a.GetProperty("subscription").GetProperty("id").GetString()!, a => a.GetProperty("accessLevel").GetInt32());
        // Each subscription id maps to the level granted on it: 2 and 4.
        Assert.Equal(new Dictionary<string, int> { [first] = 2, [second] = 4 }, listed);
        // A user without grants gets an empty list, while an unknown user gets 404.
        Assert.Empty((await Ok(HttpMethod.Get, $"/api/user/{await NewUser()}/subscriptions")).EnumerateArray());
        await Error(404, HttpMethod.Get, $"/api/user/{Guid.NewGuid()}/subscriptions", message: "User not found.");
    }

    /// <summary>
    /// Builds "t-" plus 12 lowercase hex digits, such as t-3f2a9c0b1d4e, which meets the slug
    /// character rule and also keeps the emails unique.
    /// </summary>
    private static string NewSlug() => "t-" + Guid.NewGuid().ToString("N")[..12];

    private async Task<string> NewProduct(bool usesClientSeats) =>
        (await Ok(HttpMethod.Post, "/api/product", new { slug = NewSlug(), name = "Product", usesClientSeats })).GetProperty("id").GetString()!;

    /// <summary>
    /// Uses a seatless product with no license fields, so a subscription sent without any license
    /// passes validation.
    /// </summary>
    private async Task<string> NewSubscription() =>
        (await Ok(HttpMethod.Put, "/api/subscription", new { idProduct = await NewProduct(false) })).GetProperty("id").GetString()!;

    private async Task<string> NewUser() =>
        (await Ok(HttpMethod.Put, "/api/user", new { email = $"{NewSlug()}@example.test", password = "pw" })).GetProperty("id").GetString()!;

    /// <summary>
    /// Expects HTTP 200 for every answer, success or failure, and leaves the outcome to be read
    /// from the JSON body.
    /// </summary>
    private async Task<JsonElement> Call(HttpMethod method, string url, object? body = null)
    {
        using var request = new HttpRequestMessage(method, url) { Content = body is null ? null : JsonContent.Create(body) };
        using var response = await client.SendAsync(request);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>
    /// Fails with the whole body in the message when success is false, and otherwise returns only
    /// responseData.
    /// </summary>
    private async Task<JsonElement> Ok(HttpMethod method, string url, object? body = null)
    {
        var response = await Call(method, url, body);
        Assert.True(response.GetProperty("success").GetBoolean(), response.ToString());
        return response.GetProperty("responseData");
    }

    /// <summary>
    /// Checks the error code in the body, and checks the message only when one is given.
    /// </summary>
    private async Task Error(int code, HttpMethod method, string url, object? body = null, string? message = null)
    {
        var response = await Call(method, url, body);
        Assert.False(response.GetProperty("success").GetBoolean());
        Assert.Equal(code, response.GetProperty("errorData").GetProperty("code").GetInt32());
        if (message is not null)
        {
            Assert.Equal(message, response.GetProperty("errorData").GetProperty("message").GetString());
        }
    }
}
