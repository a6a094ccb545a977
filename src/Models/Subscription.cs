/*
 * Models a subscription to a product and its license data: client seats and free-form custom
 * fields. Create and update requests share ApplyTo, which fits the license to the product, and
 * ProductLicenseValidator checks a license against the product's seat flag and field definitions.
 */
namespace Models;

public class Subscription
{
    public Guid Id { get; set; }
    public Guid IdProduct { get; set; }
    public int? ClientSeats { get; set; }
    public Dictionary<string, string> CustomFields { get; set; } = [];
}

public class SubscriptionLicenseDto
{
    public int? ClientSeats { get; set; }
    public Dictionary<string, string> CustomFields { get; set; } = [];
}

public class UpdateSubscriptionRequest
{
    public SubscriptionLicenseDto? SubscriptionLicense { get; set; }

    /// <summary>
    /// A missing license counts as an empty one. Seats are kept only when the product uses them, so
    /// 3 seats on a seatless product are stored as null. CustomFields replace the stored map
    /// outright rather than merging into it.
    /// </summary>
    public void ApplyTo(Subscription subscription, Product product)
    {
        var license = SubscriptionLicense ?? new SubscriptionLicenseDto();
        subscription.ClientSeats = product.UsesClientSeats ? license.ClientSeats : null;
        subscription.CustomFields = license.CustomFields;
    }
}

public class CreateSubscriptionRequest : UpdateSubscriptionRequest
{
    public Guid IdProduct { get; set; }

    public Subscription ToEntity(Product product)
    {
        // IdProduct comes from the product passed in, not from this request's IdProduct.
        var subscription = new Subscription { IdProduct = product.Id };
        ApplyTo(subscription, product);
        return subscription;
    }
}

public class SubscriptionResponse
{
    public Guid Id { get; set; }
    public Guid IdProduct { get; set; }
    public string? ProductName { get; set; }
    public SubscriptionLicenseDto SubscriptionLicense { get; set; } = new();

    public static SubscriptionResponse FromEntity(Subscription subscription, Product? product)
    {
        return new SubscriptionResponse
        {
            Id = subscription.Id,
            IdProduct = subscription.IdProduct,
            ProductName = product?.Name,
            SubscriptionLicense = new SubscriptionLicenseDto
            {
                ClientSeats = subscription.ClientSeats,
                CustomFields = subscription.CustomFields
            }
        };
    }
}

public static class ProductLicenseValidator
{
    public static string? ValidateSubscriptionLicense(
        Product product,
        List<ProductCustomLicenseField> fields,
        SubscriptionLicenseDto license)
    {
        // The first failure wins, checked in order: seats, then required fields, then unknown
        // keys. With fields region (required) and tier, {region: EU} passes, {tier: gold} fails on
        // Region, and {region: EU, zone: x} fails on zone. A whitespace-only value counts as
        // missing, and a seatless product accepts any seat value.
        if (product.UsesClientSeats && license.ClientSeats is null or < 1)
        {
            return "Client seats must be at least 1 for this product.";
        }

        var missing = fields.Find(f => f.IsRequired
            && (!license.CustomFields.TryGetValue(f.Key, out var value) || string.IsNullOrWhiteSpace(value)));
        if (missing is not null)
        {
            return $"License field '{missing.Label}' is required.";
        }

        // The key comparison is exact and case-sensitive, so "Region" does not match a field keyed
        // "region".
        var unknownKey = license.CustomFields.Keys.FirstOrDefault(k => !fields.Exists(f => f.Key == k));
        return unknownKey is null ? null : $"License field '{unknownKey}' is not defined for this product.";
    }
}
