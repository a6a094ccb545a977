/*
 * Manages user accounts and the access rows that link users to subscriptions. Passwords reach the
 * database only as hashes from ASP.NET Core Identity's PasswordHasher. Access rows are upserted on
 * the user and subscription pair, so granting again changes the level instead of adding a row.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Models;

namespace DBMS;

public sealed class UserRepository(Func<CatalogueContext> open) : Repository(open)
{
    private static readonly PasswordHasher<User> Hasher = new();

    public User? Get(Guid id) => Run(db => db.Users.Find(id));

    public User? FindByEmail(string email) => Run(db => db.Users.FirstOrDefault(u => u.Email == email));

    public List<User> List() => Run(db => db.Users.OrderBy(u => u.Email).ToList());

    /// <summary>Returns the new id, or Guid.Empty when the email is taken.</summary>
    public Guid Add(string email, string password, string? userData) => Run(db =>
    {
        // A taken email returns Guid.Empty instead of throwing. The unique index still rejects a
        // duplicate inserted between this check and SaveChanges.
        if (db.Users.Any(u => u.Email == email))
        {
            return Guid.Empty;
        }

        var user = new User { Email = email, UserData = userData };
        // HashPassword uses a random salt, so hashing the same password again still gives a
        // different PasswordHash.
        user.PasswordHash = Hasher.HashPassword(user, password);
        db.Users.Add(user);
        db.SaveChanges();
        return user.Id;
    });

    public bool UpdatePassword(Guid id, string password) => Run(db =>
    {
        // This context tracks the loaded user, so changing PasswordHash is enough for SaveChanges
        // to write it. An unknown id gives false.
        var user = db.Users.Find(id);
        if (user is null)
        {
            return false;
        }

        user.PasswordHash = Hasher.HashPassword(user, password);
        return db.SaveChanges() > 0;
    });

    /// <summary>Its access rows go with it (ON DELETE CASCADE).</summary>
    public bool Delete(Guid id) => Run(db => db.Users.Where(u => u.Id == id).ExecuteDelete() > 0);
}

public sealed class UserAccessRepository(Func<CatalogueContext> open) : Repository(open)
{
    public List<UserAccess> ListBySubscription(Guid idSubscription) =>
        Run(db => db.UserAccesses.Where(a => a.IdSubscription == idSubscription).ToList());

    public List<UserAccess> ListByUser(Guid idUser) => Run(db => db.UserAccesses.Where(a => a.IdUser == idUser).ToList());

    public void Save(Guid idUser, Guid idSubscription, AccessLevel level) => Run(db =>
    {
        // Find takes the composite key in its declared order: the user id, then the subscription
        // id.
        var access = db.UserAccesses.Find(idUser, idSubscription);
        if (access is null)
        {
            db.UserAccesses.Add(new UserAccess { IdUser = idUser, IdSubscription = idSubscription, AccessLevel = level });
        }
        else
        {
            access.AccessLevel = level;
        }

        // Run needs a return value, so the lambda returns the row count, and Save discards it.
        return db.SaveChanges();
    });

    public bool Delete(Guid idUser, Guid idSubscription) => Run(db =>
        db.UserAccesses.Where(a => a.IdUser == idUser && a.IdSubscription == idSubscription).ExecuteDelete() > 0);
}
