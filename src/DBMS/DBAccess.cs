/*
 * Builds the Entity Framework model over PostgreSQL for products, their license fields and hub
 * policies, subscriptions, users and access rows. It also hands out repositories that share only
 * the options OpenConnection stores. OpenConnection must run once before any repository call,
 * because every context Open creates is built from those options.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Models;

namespace DBMS;

/// <summary>One static instance serves every request: each repository call opens its own short-lived context.</summary>
public class DBAccess
{
    /// <summary>
    /// Stays null until OpenConnection sets it. Open passes it on with the null-forgiving operator,
    /// so nothing here stops a call that comes too early.
    /// </summary>
    private DbContextOptions<CatalogueContext>? options;

    /// <summary>
    /// Each access makes a new repository around Open. A repository holds nothing but that factory,
    /// so getting one per call costs little.
    /// </summary>
    public ProductRepository Product => new(Open);
    public ProductCustomLicenseFieldRepository ProductCustomLicenseField => new(Open);
    public ProductHubLicensePolicyRepository ProductHubLicensePolicy => new(Open);
    public SubscriptionRepository Subscription => new(Open);
    public UserRepository User => new(Open);
    public UserAccessRepository UserAccess => new(Open);

    public void OpenConnection(string connectionString)
    {
        options = new DbContextOptionsBuilder<CatalogueContext>().UseNpgsql(connectionString).Options;
        using var db = Open();
        // EnsureCreated creates the database and tables only when they are missing. An existing
        // schema is left as it is, so changes to the model below do not alter tables that already
        // exist.
        db.Database.EnsureCreated();
    }

    private CatalogueContext Open() => new(options!);
}

public sealed class CatalogueContext(DbContextOptions<CatalogueContext> options) : DbContext(options)
{
    public DbSet<Product> Products => Set<Product>();
    public DbSet<ProductCustomLicenseField> ProductCustomLicenseFields => Set<ProductCustomLicenseField>();
    public DbSet<ProductHubLicensePolicy> ProductHubLicensePolicies => Set<ProductHubLicensePolicy>();
    public DbSet<Subscription> Subscriptions => Set<Subscription>();
    public DbSet<User> Users => Set<User>();
    public DbSet<UserAccess> UserAccesses => Set<UserAccess>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // The unique index makes SaveChanges fail for a second product that has the same slug.
        modelBuilder.Entity<Product>().HasIndex(p => p.Slug).IsUnique();
        modelBuilder.Entity<ProductCustomLicenseField>().HasOne<Product>().WithMany().HasForeignKey(f => f.IdProduct);
        // The product id is also the policy's primary key, so a product has at most one policy
        // row.
        modelBuilder.Entity<ProductHubLicensePolicy>().HasKey(p => p.IdProduct);
        modelBuilder.Entity<ProductHubLicensePolicy>().HasOne<Product>().WithOne()
            .HasForeignKey<ProductHubLicensePolicy>(p => p.IdProduct);

        // Restrict blocks deleting a product while any subscription still refers to it. The
        // license field and policy relationships keep the default cascade.
        modelBuilder.Entity<Subscription>().HasOne<Product>().WithMany().HasForeignKey(s => s.IdProduct)
            .OnDelete(DeleteBehavior.Restrict);
        // Stores the dictionary as one JSON text column, so {region: EU} is written as
        // {"region":"EU"}. A stored JSON null reads back as an empty dictionary.
        modelBuilder.Entity<Subscription>().Property(s => s.CustomFields).HasConversion(
            fields => JsonSerializer.Serialize(fields, JsonSerializerOptions.Default),
            json => JsonSerializer.Deserialize<Dictionary<string, string>>(json, JsonSerializerOptions.Default) ?? new());

        modelBuilder.Entity<User>().HasIndex(u => u.Email).IsUnique();
        // The composite key allows one row per user and subscription pair, which is what
        // UserAccessRepository.Save relies on to update in place.
        modelBuilder.Entity<UserAccess>().HasKey(a => new { a.IdUser, a.IdSubscription });
        modelBuilder.Entity<UserAccess>().HasOne<User>().WithMany().HasForeignKey(a => a.IdUser);
        modelBuilder.Entity<UserAccess>().HasOne<Subscription>().WithMany().HasForeignKey(a => a.IdSubscription);
    }
}

public abstract class Repository(Func<CatalogueContext> open)
{
    /// <summary>
    /// The context is disposed as soon as work returns, so any returned entities are detached and
    /// later edits to them reach the database only through UpdateEntity.
    /// </summary>
    protected T Run<T>(Func<CatalogueContext, T> work)
    {
        using var db = open();
        return work(db);
    }

    /// <summary>
    /// Update marks every mapped column as modified. When no row has the key, SaveChanges raises a
    /// concurrency exception, which this method reports as false.
    /// </summary>
    protected bool UpdateEntity<TEntity>(TEntity entity) where TEntity : class
    {
        using var db = open();
        db.Update(entity);
        try
        {
            return db.SaveChanges() > 0;
        }
        catch (DbUpdateConcurrencyException)
        {
            return false;
        }
    }
}
