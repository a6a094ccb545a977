/*
 * Data access for products and their two dependents: an ordered list of custom license fields and
 * at most one hub policy. Deletes go straight to SQL through ExecuteDelete, while adds and updates
 * go through the change tracker and SaveChanges.
 */
using Microsoft.EntityFrameworkCore;
using Models;

namespace DBMS;

public sealed class ProductRepository(Func<CatalogueContext> open) : Repository(open)
{
    public List<Product> List() => Run(db => db.Products.OrderBy(p => p.Name).ToList());

    public Product? Get(Guid id) => Run(db => db.Products.Find(id));

    public bool ExistsBySlug(string slug) => Run(db => db.Products.Any(p => p.Slug == slug));

    /// <summary>
    /// EF fills in the Guid key when the entity is added, so the id can be returned after saving. A
    /// duplicate slug makes SaveChanges throw on the unique index.
    /// </summary>
    public Guid Add(Product product) => Run(db =>
    {
        db.Products.Add(product);
        db.SaveChanges();
        return product.Id;
    });

    public bool Update(Product product) => UpdateEntity(product);

    /// <summary>
    /// While this count is above zero, the Restrict rule makes a product delete fail in the
    /// database.
    /// </summary>
    public int CountSubscriptions(Guid id) => Run(db => db.Subscriptions.Count(s => s.IdProduct == id));

    /// <summary>Its custom license fields and hub policy go with it (ON DELETE CASCADE).</summary>
    public bool Delete(Guid id) => Run(db => db.Products.Where(p => p.Id == id).ExecuteDelete() > 0);
}

public sealed class ProductCustomLicenseFieldRepository(Func<CatalogueContext> open) : Repository(open)
{
    public List<ProductCustomLicenseField> ListByProduct(Guid idProduct) => Run(db =>
        db.ProductCustomLicenseFields.Where(f => f.IdProduct == idProduct).OrderBy(f => f.SortOrder).ToList());

    /// <summary>
    /// Replaces a product's whole field list. ExecuteDelete runs at once, outside the change
    /// tracker, so the transaction is what ties it to the inserts: if SaveChanges throws, disposing
    /// without Commit rolls the delete back. Key and Label are assumed non-blank, which the request
    /// validation checks. SortOrder is the input position, so [region, tier] get 0 and 1. An empty
    /// input just clears the list.
    /// </summary>
    public List<ProductCustomLicenseField> ReplaceAll(Guid idProduct, IEnumerable<ProductCustomLicenseFieldDto> fields) => Run(db =>
    {
        using var transaction = db.Database.BeginTransaction();
        db.ProductCustomLicenseFields.Where(f => f.IdProduct == idProduct).ExecuteDelete();
        var saved = fields.Select((f, index) => new ProductCustomLicenseField
        {
            IdProduct = idProduct,
            Key = f.Key!.Trim(),
            Label = f.Label!.Trim(),
            IsRequired = f.IsRequired,
            SortOrder = index
        }).ToList();
        db.ProductCustomLicenseFields.AddRange(saved);
        db.SaveChanges();
        transaction.Commit();
        return saved;
    });
}

public sealed class ProductHubLicensePolicyRepository(Func<CatalogueContext> open) : Repository(open)
{
    public List<ProductHubLicensePolicy> List() => Run(db => db.ProductHubLicensePolicies.ToList());

    public ProductHubLicensePolicy? FindByIdProduct(Guid idProduct) => Run(db => db.ProductHubLicensePolicies.Find(idProduct));

    /// <summary>
    /// Upserts by product id. An existing row is overwritten in full, and otherwise a new row is
    /// added, which the foreign key only accepts for an existing product.
    /// </summary>
    public ProductHubLicensePolicy Save(ProductHubLicensePolicy policy) => Run(db =>
    {
        if (db.ProductHubLicensePolicies.Any(p => p.IdProduct == policy.IdProduct))
        {
            db.Update(policy);
        }
        else
        {
            db.Add(policy);
        }

        db.SaveChanges();
        return policy;
    });
}
