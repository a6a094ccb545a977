/*
 * Unit tests that fix the pass and fail cases of the product request validators, the subscription
 * license validator and the startup connection-string rule. Validators return null when input is
 * valid and a message otherwise. The tests assert only null or not null, never the wording, except
 * the connection test, which checks the error names the variable.
 */
using Models;
using Utils;

namespace ERPAPI.Tests;

/// <summary>The rules the jobs rest on: request validation, the license check and the start's connection rule.</summary>
public sealed class RuleTests
{
    [Fact]
    public void CreateProductRequest_SlugAndNameRules()
    {
        Assert.Null(new CreateProductRequest { Slug = "alpha-2", Name = "Alpha" }.GetValidationError());
        Assert.NotNull(new CreateProductRequest { Slug = " ", Name = "Alpha" }.GetValidationError());
        // Uppercase letters and inner spaces are refused, while lowercase letters, digits and a
        // hyphen pass, as "alpha-2" shows.
        Assert.NotNull(new CreateProductRequest { Slug = "Alpha", Name = "Alpha" }.GetValidationError());
        Assert.NotNull(new CreateProductRequest { Slug = "al pha", Name = "Alpha" }.GetValidationError());
        Assert.NotNull(new CreateProductRequest { Slug = "alpha", Name = " " }.GetValidationError());
    }

    [Fact]
    public void SaveProductCustomLicenseFieldsRequest_Rules()
    {
        static SaveProductCustomLicenseFieldsRequest Request(params (string Key, string Label)[] fields) =>
            new() { Fields = fields.Select(f => new ProductCustomLicenseFieldDto { Key = f.Key, Label = f.Label }).ToList() };

        Assert.Null(Request(("region", "Region"), ("tier", "Tier")).GetValidationError());
        // A request with no fields set is refused rather than treated as an empty save.
        Assert.NotNull(new SaveProductCustomLicenseFieldsRequest().GetValidationError());
        Assert.NotNull(Request((" ", "Region")).GetValidationError());
        Assert.NotNull(Request(("region", "")).GetValidationError());
        // A second key that differs from the first only in case is refused.
        Assert.NotNull(Request(("region", "Region"), ("REGION", "Other")).GetValidationError());
    }

    [Fact]
    public void SaveProductHubLicensePolicyRequest_Rules()
    {
        // The boundaries are a revalidation interval of at least 1 hour and a grace period that
        // may be 0 but not negative.
        Assert.Null(new SaveProductHubLicensePolicyRequest { RevalidationIntervalHours = 1, GracePeriodHours = 0 }.GetValidationError());
        Assert.NotNull(new SaveProductHubLicensePolicyRequest { RevalidationIntervalHours = 0, GracePeriodHours = 0 }.GetValidationError());
        Assert.NotNull(new SaveProductHubLicensePolicyRequest { RevalidationIntervalHours = 1, GracePeriodHours = -1 }.GetValidationError());
    }

    [Fact]
    public void ProductLicenseValidator_Branches()
    {
        // The local Validate helper captures this product and field list, so changing
        // UsesClientSeats later changes what the same helper checks.
        var product = new Product { UsesClientSeats = true };
        List<ProductCustomLicenseField> fields =
        [
            new() { Key = "region", Label = "Region", IsRequired = true },
            new() { Key = "tier", Label = "Tier" }
        ];
        string? Validate(int? seats, Dictionary<string, string> values) => ProductLicenseValidator.ValidateSubscriptionLicense(
            product, fields, new SubscriptionLicenseDto { ClientSeats = seats, CustomFields = values });

        Assert.Null(Validate(5, new() { ["region"] = "EU" }));
        Assert.NotNull(Validate(null, new() { ["region"] = "EU" }));
        Assert.NotNull(Validate(0, new() { ["region"] = "EU" }));
        // A whitespace value counts as missing for the required "region" key, even when the
        // optional "tier" is filled.
        Assert.NotNull(Validate(5, new() { ["region"] = " ", ["tier"] = "gold" }));
        // Keys not defined for the product are refused.
        Assert.NotNull(Validate(5, new() { ["region"] = "EU", ["colour"] = "red" }));
        product.UsesClientSeats = false;
        // With seats turned off, a null seat count passes.
        Assert.Null(Validate(null, new() { ["region"] = "EU" }));
    }

    [Fact]
    public void RequirePostgresConnection_RefusesUnsetVariableOnlyInProduction()
    {
        const string variable = "ERPAPI_TEST_UNSET_CONNECTION";
        var error = Assert.Throws<InvalidOperationException>(
            () => RequiredEnvironmentConfiguration.RequirePostgresConnection(variable, isProduction: true));
        Assert.Contains(variable, error.Message);
        // Outside production, the unset variable falls back to a connection string for the erpapi
        // database instead of throwing.
        Assert.Contains("Database=erpapi", RequiredEnvironmentConfiguration.RequirePostgresConnection(variable, isProduction: false));
    }
}
