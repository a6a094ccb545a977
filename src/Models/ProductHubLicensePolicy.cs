/*
 * Holds each product's hub revalidation settings in hours. It covers the entity keyed by product
 * id, a save request that validates and converts to it, and a response that adds the product name.
 */
namespace Models;

public class ProductHubLicensePolicy
{
    public Guid IdProduct { get; set; }
    public int RevalidationIntervalHours { get; set; }
    public int GracePeriodHours { get; set; }
}

public class SaveProductHubLicensePolicyRequest
{
    public int RevalidationIntervalHours { get; set; }
    public int GracePeriodHours { get; set; }

    public string? GetValidationError()
    {
        // The interval must be at least 1 and the grace period at least 0, so 24/72 and 1/0 pass,
        // while 0/6 and 12/-1 fail.
        if (RevalidationIntervalHours < 1)
        {
            return "Revalidation interval must be at least 1 hour.";
        }

        return GracePeriodHours < 0 ? "Grace period cannot be negative." : null;
    }

    /// <summary>
    /// The product id comes in as a parameter rather than from the body, and it becomes the key
    /// that Save upserts on.
    /// </summary>
    public ProductHubLicensePolicy ToPolicyFields(Guid idProduct)
    {
        return new ProductHubLicensePolicy
        {
            IdProduct = idProduct,
            RevalidationIntervalHours = RevalidationIntervalHours,
            GracePeriodHours = GracePeriodHours
        };
    }
}

public class ProductHubLicensePolicyResponse
{
    public Guid IdProduct { get; set; }
    public string? ProductName { get; set; }
    public int RevalidationIntervalHours { get; set; }
    public int GracePeriodHours { get; set; }

    /// <summary>
    /// When product is null, ProductName is null.
    /// </summary>
    public static ProductHubLicensePolicyResponse FromEntity(ProductHubLicensePolicy policy, Product? product)
    {
        return new ProductHubLicensePolicyResponse
        {
            IdProduct = policy.IdProduct,
            ProductName = product?.Name,
            RevalidationIntervalHours = policy.RevalidationIntervalHours,
            GracePeriodHours = policy.GracePeriodHours
        };
    }
}
