/*
 * Exposes product create, read, update and delete over api/product, reading and writing through
 * the shared Program.DBAccess. Each outcome is wrapped in a Response whose ErrorData carries an
 * HTTP-style code and message. Reads attach the product's custom license fields to the
 * ProductResponse. Writes check in a fixed order: body present, request validation, then existence
 * or conflict in the database, and only then persist and reload the stored row. Deletion is
 * refused while any subscription still points at the product.
 */
using Microsoft.AspNetCore.Mvc;
using ERPAPI;
using Models;
using ServerSDK;

namespace ERPAPI.Controllers;

/// <summary>
/// ServiceFilter resolves ValidateModelFilter from dependency injection, so it must stay registered
/// in Program.
/// </summary>
[ServiceFilter(typeof(ValidateModelFilter))]
[ApiController]
[Route("api/product")]
public sealed class ProductController : ControllerBase
{
    [HttpGet]
    public Response<List<ProductResponse>> List()
    {
        var r = new Response<List<ProductResponse>>();
        // Each product triggers its own custom-field lookup, so the number of queries grows with
        // the product count.
        r.ResponseData = Program.DBAccess.Product.List()
            .Select(p => ProductResponse.FromEntity(p, Program.DBAccess.ProductCustomLicenseField.ListByProduct(p.Id)))
            .ToList();
        r.Success = true;
        return r;
    }

    /// <summary>
    /// The guid route constraint means a non-GUID id never reaches this action; routing answers
    /// instead.
    /// </summary>
    [HttpGet("{id:guid}")]
    public Response<ProductResponse> Get(Guid id)
    {
        var r = new Response<ProductResponse>();
        var product = Program.DBAccess.Product.Get(id);
        if (product is null)
        {
            r.ErrorData = new BackendError(404, "Product not found.");
            return r;
        }

        r.ResponseData = ProductResponse.FromEntity(
            product,
            Program.DBAccess.ProductCustomLicenseField.ListByProduct(id));
        r.Success = true;
        return r;
    }

    [HttpPost]
    public Response<ProductResponse> Create([FromBody] CreateProductRequest? body)
    {
        var r = new Response<ProductResponse>();
        if (body is null)
        {
            r.ErrorData = new BackendError(400, "Request body is required.");
            return r;
        }

        var validationError = body.GetValidationError();
        if (validationError is not null)
        {
            r.ErrorData = new BackendError(400, validationError);
            return r;
        }

        // Checking slug uniqueness before Add yields a 409 instead of attempting the insert.
        if (Program.DBAccess.Product.ExistsBySlug(body.Slug))
        {
            r.ErrorData = new BackendError(409, "A product with this slug already exists.");
            return r;
        }

        // Add returns the new id, and the row is read back so the response holds stored values
        // rather than the request's.
        var id = Program.DBAccess.Product.Add(body.ToEntity());
        var created = Program.DBAccess.Product.Get(id);
        if (created is null)
        {
            r.ErrorData = new BackendError(500, "Product could not be loaded after create.");
            return r;
        }

        r.ResponseData = ProductResponse.FromEntity(created);
        r.Success = true;
        return r;
    }

    [HttpPut("{id:guid}")]
    public Response<ProductResponse> Update(Guid id, [FromBody] UpdateProductRequest? body)
    {
        var r = new Response<ProductResponse>();
        if (body is null)
        {
            r.ErrorData = new BackendError(400, "Request body is required.");
            return r;
        }

        var validationError = body.GetValidationError();
        if (validationError is not null)
        {
            r.ErrorData = new BackendError(400, validationError);
            return r;
        }

        var product = Program.DBAccess.Product.Get(id);
        if (product is null)
        {
            r.ErrorData = new BackendError(404, "Product not found.");
            return r;
        }

        // Only name, the two flags and the icon are copied, so the slug keeps its stored value.
        // Name is trimmed, and a blank IconId becomes null: "  " clears the icon, while " box "
        // stores "box".
        product.Name = body.Name.Trim();
        product.UsesClientSeats = body.UsesClientSeats;
        product.UsesHubRevalidation = body.UsesHubRevalidation;
        product.IconId = string.IsNullOrWhiteSpace(body.IconId) ? null : body.IconId.Trim();

        if (!Program.DBAccess.Product.Update(product))
        {
            r.ErrorData = new BackendError(500, "Product could not be updated.");
            return r;
        }

        var updated = Program.DBAccess.Product.Get(id);
        r.ResponseData = ProductResponse.FromEntity(
            updated!,
            Program.DBAccess.ProductCustomLicenseField.ListByProduct(id));
        r.Success = true;
        return r;
    }

    [HttpDelete("{id:guid}")]
    public Response<bool> Delete(Guid id)
    {
        var r = new Response<bool>();
        var product = Program.DBAccess.Product.Get(id);
        if (product is null)
        {
            r.ErrorData = new BackendError(404, "Product not found.");
            return r;
        }

        // Any count above zero blocks deletion with 409, so no subscription is left pointing at a
        // deleted product.
        if (Program.DBAccess.Product.CountSubscriptions(id) > 0)
        {
            r.ErrorData = new BackendError(409, "Product cannot be deleted while subscriptions reference it.");
            return r;
        }

        r.ResponseData = Program.DBAccess.Product.Delete(id);
        // Success mirrors the repository's delete result.
        r.Success = r.ResponseData;
        return r;
    }
}
