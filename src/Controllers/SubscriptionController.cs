/*
 * Manages subscriptions and the per-user access levels attached to them over api/subscription.
 * Create and update both load the product and its custom license fields, then run
 * ProductLicenseValidator on the submitted license before anything is written. The stored row is
 * read back after each write, so responses carry persisted values with the product attached. The
 * permissions sub-routes list, save and remove one user's AccessLevel on one subscription. They
 * check ids, the subscription and the user before touching the access table.
 */
using Microsoft.AspNetCore.Mvc;
using ERPAPI;
using Models;
using ServerSDK;

namespace ERPAPI.Controllers;

[ServiceFilter(typeof(ValidateModelFilter))]
[ApiController]
[Route("api/subscription")]
public class SubscriptionController : ControllerBase
{
    private readonly ILogger<SubscriptionController> _logger;
    
    public SubscriptionController(ILogger<SubscriptionController> logger)
    {
        this._logger = logger;
    }

    /// <summary>
    /// There is no guid constraint here, so a non-GUID segment still matches this route and is left
    /// to model binding.
    /// </summary>
    [HttpGet("{subscriptionId}")]
    public Response<SubscriptionResponse> Get(Guid subscriptionId)
    {
        var r = new Response<SubscriptionResponse>();
        var subscription = Program.DBAccess.Subscription.Get(subscriptionId);
        if (subscription is null)
        {
            r.ErrorData = new BackendError(404, "Subscription not found.");
            return r;
        }

        // Product is null when no product matches the subscription's IdProduct, and FromEntity
        // receives it as is.
        var product = Program.DBAccess.Product.Get(subscription.IdProduct);
        r.ResponseData = SubscriptionResponse.FromEntity(subscription, product);
        r.Success = true;
        return r;
    }

    [HttpGet]
    public Response<List<SubscriptionResponse>> List()
    {
        var r = new Response<List<SubscriptionResponse>>();
        // Products are loaded once into a dictionary keyed by id, so each subscription resolves
        // its product without another query. GetValueOrDefault yields null for an unknown
        // IdProduct, and ToDictionary throws if two products share an id.
        var productsById = Program.DBAccess.Product.List().ToDictionary(p => p.Id);
        r.ResponseData = Program.DBAccess.Subscription.List()
            .Select(s => SubscriptionResponse.FromEntity(
                s,
                productsById.GetValueOrDefault(s.IdProduct)))
            .ToList();
        r.Success = true;
        return r;
    }

    /// <summary>
    /// Creation is mapped to PUT on the collection path.
    /// </summary>
    [HttpPut]
    public Response<SubscriptionResponse> CreateNew([FromBody] CreateSubscriptionRequest? body)
    {
        var r = new Response<SubscriptionResponse>();
        if (body is null)
        {
            r.ErrorData = new BackendError(400, "Request body is required.");
            return r;
        }

        // An unknown product is reported as 400 rather than 404, treating it as a bad value in the
        // body.
        var product = Program.DBAccess.Product.Get(body.IdProduct);
        if (product is null)
        {
            r.ErrorData = new BackendError(400, "Product not found.");
            return r;
        }

        var customFields = Program.DBAccess.ProductCustomLicenseField.ListByProduct(product.Id);
        // The license is validated against this product's own custom field definitions, so the
        // accepted license depends on the product. An omitted license is validated as a new empty
        // DTO.
        var licenseError = ProductLicenseValidator.ValidateSubscriptionLicense(
            product,
            customFields,
            body.SubscriptionLicense ?? new SubscriptionLicenseDto());
        if (licenseError is not null)
        {
            r.ErrorData = new BackendError(400, licenseError);
            return r;
        }

        // Success is set only when Add returns a non-empty id and that row reads back.
        var newId = Program.DBAccess.Subscription.Add(body.ToEntity(product));
        if (newId != Guid.Empty)
        {
            var subscription = Program.DBAccess.Subscription.Get(newId);
            if (subscription is not null)
            {
                r.ResponseData = SubscriptionResponse.FromEntity(subscription, product);
                r.Success = true;
            }
        }

        return r;
    }

    [HttpPut("{subscriptionId}")]
    public Response<SubscriptionResponse> Update(Guid subscriptionId, [FromBody] UpdateSubscriptionRequest? body)
    {
        var r = new Response<SubscriptionResponse>();
        if (body is null)
        {
            r.ErrorData = new BackendError(400, "Request body is required.");
            return r;
        }

        var entity = Program.DBAccess.Subscription.Get(subscriptionId);
        if (entity is null)
        {
            r.ErrorData = new BackendError(404, "Subscription not found.");
            return r;
        }

        // The product is taken from the stored subscription, not the body, so the license is
        // checked against the product the subscription already belongs to.
        var product = Program.DBAccess.Product.Get(entity.IdProduct);
        if (product is null)
        {
            r.ErrorData = new BackendError(400, "Product not found.");
            return r;
        }

        var customFields = Program.DBAccess.ProductCustomLicenseField.ListByProduct(product.Id);
        var licenseError = ProductLicenseValidator.ValidateSubscriptionLicense(
            product,
            customFields,
            body.SubscriptionLicense ?? new SubscriptionLicenseDto());
        if (licenseError is not null)
        {
            r.ErrorData = new BackendError(400, licenseError);
            return r;
        }

        // ApplyTo changes the loaded entity only after validation passes, so a rejected license
        // leaves the entity untouched.
        body.ApplyTo(entity, product);
        // A false result from Update is reported as the subscription not being found.
        if (!Program.DBAccess.Subscription.Update(entity))
        {
            r.ErrorData = new BackendError(404, "Subscription not found.");
            return r;
        }

        var updated = Program.DBAccess.Subscription.Get(subscriptionId);
        if (updated is null)
        {
            r.ErrorData = new BackendError(500, "Subscription was updated but could not be read back.");
            return r;
        }

        r.ResponseData = SubscriptionResponse.FromEntity(updated, product);
        r.Success = true;
        return r;
    }

    [HttpDelete("{subscriptionId}")]
    public Response<bool> Delete(Guid subscriptionId)
    {
        var r = new Response<bool>();
        var subscription = Program.DBAccess.Subscription.Get(subscriptionId);
        // Delete is attempted only for an existing subscription, and ResponseData carries the
        // repository's result.
        if (subscription is not null)
        {
            r.ResponseData = Program.DBAccess.Subscription.Delete(subscriptionId);
            r.Success = true;
        }

        return r;
    }

    [HttpGet("{subscriptionId}/permissions")]
    public Response<List<UserAccessListItemResponse>> GetUserAccessBySubscription(Guid subscriptionId)
    {
        var r = new Response<List<UserAccessListItemResponse>>();
        // No existence check is made on the subscription, so an unknown id yields an empty list.
        r.ResponseData = Program.DBAccess.UserAccess.ListBySubscription(subscriptionId)
            .Select(UserAccessListItemResponse.FromEntity)
            .ToList();
        r.Success = true;
        return r;
    }

    [HttpPut("{subscriptionId}/permissions")]
    public Response<UserAccessListItemResponse> SaveUserAccess(Guid subscriptionId, [FromBody] SaveUserAccessRequest? body)
    {
        var r = new Response<UserAccessListItemResponse>();
        if (subscriptionId == Guid.Empty)
        {
            r.ErrorData = new BackendError(400, "Subscription id is required.");
            return r;
        }

        if (body is null)
        {
            r.ErrorData = new BackendError(400, "Request body is required.");
            return r;
        }

        if (body.IdUser == Guid.Empty)
        {
            r.ErrorData = new BackendError(400, "User id is required.");
            return r;
        }

        // IsDefined rejects any numeric value that is not a declared AccessLevel member.
        if (!Enum.IsDefined(typeof(AccessLevel), body.AccessLevel))
        {
            r.ErrorData = new BackendError(400, "Access level must be between 1 and 5.");
            return r;
        }

        // The id and enum checks above need no database, so malformed requests are rejected before
        // these lookups run.
        if (Program.DBAccess.Subscription.Get(subscriptionId) is null)
        {
            r.ErrorData = new BackendError(404, "Subscription not found.");
            return r;
        }

        if (Program.DBAccess.User.Get(body.IdUser) is null)
        {
            r.ErrorData = new BackendError(404, "User not found.");
            return r;
        }

        // The user id is passed first and the subscription id second, the same order that Delete
        // uses below.
        Program.DBAccess.UserAccess.Save(body.IdUser, subscriptionId, body.AccessLevel);

        // The saved entry is found by listing the subscription's access rows and matching the
        // user.
        var saved = Program.DBAccess.UserAccess.ListBySubscription(subscriptionId)
            .Find(a => a.IdUser == body.IdUser);
        r.ResponseData = saved is not null
            ? UserAccessListItemResponse.FromEntity(saved)
            : null;
        // When the saved entry cannot be found, Success stays false and a 500 is recorded.
        r.Success = r.ResponseData is not null;
        if (!r.Success)
        {
            r.ErrorData = new BackendError(500, "Permission was saved but could not be read back.");
        }

        return r;
    }

    [HttpDelete("{subscriptionId}/permissions/{userId}")]
    public Response<bool> DeleteUserAccess(Guid subscriptionId, Guid userId)
    {
        var r = new Response<bool>();
        if (subscriptionId == Guid.Empty)
        {
            r.ErrorData = new BackendError(400, "Subscription id is required.");
            return r;
        }

        if (userId == Guid.Empty)
        {
            r.ErrorData = new BackendError(400, "User id is required.");
            return r;
        }

        if (Program.DBAccess.Subscription.Get(subscriptionId) is null)
        {
            r.ErrorData = new BackendError(404, "Subscription not found.");
            return r;
        }

        // A false result means no access row existed for this user and subscription, reported as
        // 404.
        if (!Program.DBAccess.UserAccess.Delete(userId, subscriptionId))
        {
            r.ErrorData = new BackendError(404, "Permission not found for this user and subscription.");
            return r;
        }

        r.ResponseData = true;
        r.Success = true;
        return r;
    }
}
