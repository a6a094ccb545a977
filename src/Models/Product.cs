/*
 * Defines the product entity and the request and response shapes built around it. A create request
 * validates its slug and name, then ToEntity cleans up the input; responses copy the entity plus
 * any license fields given.
 */
namespace Models;

public class Product
{
    public Guid Id { get; set; }
    public string Slug { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool UsesClientSeats { get; set; }
    public bool UsesHubRevalidation { get; set; }
    public string? IconId { get; set; }
}

public class ProductResponse
{
    public Guid Id { get; set; }
    public string Slug { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool UsesClientSeats { get; set; }
    public bool UsesHubRevalidation { get; set; }
    public string? IconId { get; set; }
    public List<ProductCustomLicenseFieldResponse> CustomLicenseFields { get; set; } = [];

    /// <summary>
    /// With null fields the response carries an empty list rather than null, and given fields keep
    /// the order supplied.
    /// </summary>
    public static ProductResponse FromEntity(Product product, IEnumerable<ProductCustomLicenseField>? fields = null)
    {
        return new ProductResponse
        {
            Id = product.Id,
            Slug = product.Slug,
            Name = product.Name,
            UsesClientSeats = product.UsesClientSeats,
            UsesHubRevalidation = product.UsesHubRevalidation,
            IconId = product.IconId,
            CustomLicenseFields = fields?.Select(ProductCustomLicenseFieldResponse.FromEntity).ToList() ?? []
        };
    }
}

public class CreateProductRequest
{
    public string? Slug { get; set; }
    public string? Name { get; set; }
    public bool UsesClientSeats { get; set; }
    public bool UsesHubRevalidation { get; set; }
    public string? IconId { get; set; }

    /// <summary>
    /// Returns the first problem found, or null. The slug is not trimmed, so surrounding spaces
    /// break the character rule: "alpha-2" passes, while "Alpha" and " alpha" fail.
    /// </summary>
    public string? GetValidationError()
    {
        if (string.IsNullOrWhiteSpace(Slug))
        {
            return "Slug is required.";
        }

        if (!Slug.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '-'))
        {
            return "Slug may contain only lowercase letters, digits and '-'.";
        }

        return string.IsNullOrWhiteSpace(Name) ? "Name is required." : null;
    }

    /// <summary>
    /// Assumes GetValidationError returned null. Name is trimmed but Slug is kept as sent. A blank
    /// IconId becomes null, so " " is stored as null and " a1 " as "a1".
    /// </summary>
    public Product ToEntity()
    {
        return new Product
        {
            Slug = Slug!,
            Name = Name!.Trim(),
            UsesClientSeats = UsesClientSeats,
            UsesHubRevalidation = UsesHubRevalidation,
            IconId = string.IsNullOrWhiteSpace(IconId) ? null : IconId.Trim()
        };
    }
}

public class UpdateProductRequest
{
    public string? Name { get; set; }
    public bool UsesClientSeats { get; set; }
    public bool UsesHubRevalidation { get; set; }
    public string? IconId { get; set; }

    /// <summary>
    /// Only Name is checked; the flags and IconId are accepted as they come.
    /// </summary>
    public string? GetValidationError()
    {
        return string.IsNullOrWhiteSpace(Name) ? "Name is required." : null;
    }
}
