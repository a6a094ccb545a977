/*
 * Describes the extra license fields a product defines for its subscriptions: the stored entity,
 * the inbound item, the outbound item and the request that replaces a product's whole list. The
 * request's validation is what lets ReplaceAll trim keys and labels without null checks.
 */
namespace Models;

public class ProductCustomLicenseField
{
    public Guid Id { get; set; }
    public Guid IdProduct { get; set; }
    public string Key { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public bool IsRequired { get; set; }
    /// <summary>
    /// Set from the input position on each replace; ListByProduct sorts by it.
    /// </summary>
    public int SortOrder { get; set; }
}

public class ProductCustomLicenseFieldDto
{
    public string? Key { get; set; }
    public string? Label { get; set; }
    public bool IsRequired { get; set; }
}

public class ProductCustomLicenseFieldResponse
{
    public Guid Id { get; set; }
    public string Key { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public bool IsRequired { get; set; }
    public int SortOrder { get; set; }

    public static ProductCustomLicenseFieldResponse FromEntity(ProductCustomLicenseField field)
    {
        return new ProductCustomLicenseFieldResponse
        {
            Id = field.Id,
            Key = field.Key,
            Label = field.Label,
            IsRequired = field.IsRequired,
            SortOrder = field.SortOrder
        };
    }
}

public class SaveProductCustomLicenseFieldsRequest
{
    public List<ProductCustomLicenseFieldDto>? Fields { get; set; }

    public string? GetValidationError()
    {
        if (Fields is null)
        {
            return "Fields are required.";
        }

        // Blank or whitespace-only keys and labels are rejected here, before the uniqueness check
        // dereferences Key.
        if (Fields.Any(f => string.IsNullOrWhiteSpace(f.Key) || string.IsNullOrWhiteSpace(f.Label)))
        {
            return "Each field needs a key and a label.";
        }

        // Keys are compared after trimming and ignoring case, so "a" and " A" count as one
        // distinct key for two fields, and the request fails. An empty list passes.
        var distinctKeys = Fields.Select(f => f.Key!.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        return distinctKeys == Fields.Count ? null : "Field keys must be unique.";
    }
}
