/*
 * Serves the hub license policy stored for each product, keyed by product id. Listing joins each
 * policy to its product by lookup. Fetching and saving both require the product to exist first.
 * Saving hands the route-bound fields to the repository's Save and returns the persisted policy
 * together with the product.
 */
using Microsoft.AspNetCore.Mvc;
using ERPAPI;
using Models;
using ServerSDK;

namespace ERPAPI.Controllers;

[ServiceFilter(typeof(ValidateModelFilter))]
[ApiController]
[Route("api/product-hub-license-policy")]
public sealed class ProductHubLicensePolicyController : ControllerBase
{
    [HttpGet]
    public Response<List<ProductHubLicensePolicyResponse>> List()
    {
        var r = new Response<List<ProductHubLicensePolicyResponse>>();
        // One product lookup runs per policy. FromEntity receives null when no product matches a
        // policy's IdProduct.
        r.ResponseData = Program.DBAccess.ProductHubLicensePolicy.List()
            .Select(p =>
            {
                var product = Program.DBAccess.Product.Get(p.IdProduct);
                return ProductHubLicensePolicyResponse.FromEntity(p, product);
            })
            .ToList();
        r.Success = true;
        return r;
    }

    [HttpGet("{idProduct:guid}")]
    public Response<ProductHubLicensePolicyResponse> GetByIdProduct(Guid idProduct)
    {
        var r = new Response<ProductHubLicensePolicyResponse>();
        var product = Program.DBAccess.Product.Get(idProduct);
        if (product is null)
        {
            r.ErrorData = new BackendError(404, "Product not found.");
            return r;
        }

        // A separate 404 message distinguishes a product that exists but has no policy from a
        // missing product.
        var policy = Program.DBAccess.ProductHubLicensePolicy.FindByIdProduct(idProduct);
        if (policy is null)
        {
            r.ErrorData = new BackendError(404, "Product hub license policy not found.");
            return r;
        }

        r.ResponseData = ProductHubLicensePolicyResponse.FromEntity(policy, product);
        r.Success = true;
        return r;
    }

    [HttpPut("{idProduct:guid}")]
    public Response<ProductHubLicensePolicyResponse> Save(Guid idProduct, [FromBody] SaveProductHubLicensePolicyRequest? body)
    {
        var r = new Response<ProductHubLicensePolicyResponse>();
        // The product check comes before the body checks, so an unknown product answers 404
        // whatever the body holds.
        var product = Program.DBAccess.Product.Get(idProduct);
        if (product is null)
        {
            r.ErrorData = new BackendError(404, "Product not found.");
            return r;
        }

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

        // The product id comes from the route via ToPolicyFields, so the body cannot direct the
        // save at another product.
        var saved = Program.DBAccess.ProductHubLicensePolicy.Save(body.ToPolicyFields(idProduct));
        r.ResponseData = ProductHubLicensePolicyResponse.FromEntity(saved, product);
        r.Success = true;
        return r;
    }
}
