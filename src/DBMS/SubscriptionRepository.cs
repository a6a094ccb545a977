/*
 * Stores and loads subscriptions, one short-lived context per call. Delete reports whether a row
 * was removed, and Update returns false once the row is gone.
 */
using Microsoft.EntityFrameworkCore;
using Models;

namespace DBMS;

public sealed class SubscriptionRepository(Func<CatalogueContext> open) : Repository(open)
{
    public Subscription? Get(Guid id) => Run(db => db.Subscriptions.Find(id));

    public List<Subscription> List() => Run(db => db.Subscriptions.ToList());

    public Guid Add(Subscription subscription) => Run(db =>
    {
        db.Subscriptions.Add(subscription);
        db.SaveChanges();
        return subscription.Id;
    });

    public bool Update(Subscription subscription) => UpdateEntity(subscription);

    /// <summary>Its access rows go with it (ON DELETE CASCADE).</summary>
    public bool Delete(Guid id) => Run(db => db.Subscriptions.Where(s => s.Id == id).ExecuteDelete() > 0);
}
