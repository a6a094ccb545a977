/*
 * Reads and replaces the custom license fields of one product, whose id comes from the route. Both
 * actions first confirm that the product exists, so an unknown id answers 404 before the body is
 * examined.
 */
using Microsoft.AspNetCore.Mvc;
using Models;

namespace ERPAPI.Controllers;

[ApiController]
[Route("api/product/{idProduct:guid}/custom-license-fields")]
public sealed class ProductCustomLicenseFieldsController : ControllerBase
{
    [HttpGet]
    public Response<List<ProductCustomLicenseFieldResponse>> List(Guid idProduct)
    {
        var r = new Response<List<ProductCustomLicenseFieldResponse>>();
        if (Program.DBAccess.Product.Get(idProduct) is null)
        {
            r.ErrorData = new BackendError(404, "Product not found.");
            return r;
        }

        r.ResponseData = Program.DBAccess.ProductCustomLicenseField.ListByProduct(idProduct)
            .Select(ProductCustomLicenseFieldResponse.FromEntity)
            .ToList();
        r.Success = true;
        return r;
    }

    /// <summary>
    /// Because the product check runs ahead of the body checks, a missing product reports 404 even
    /// when the body is also missing or invalid.
    /// </summary>
    [HttpPut]
    public Response<List<ProductCustomLicenseFieldResponse>> Save(
        Guid idProduct,
        [FromBody] SaveProductCustomLicenseFieldsRequest? body)
    {
        var r = new Response<List<ProductCustomLicenseFieldResponse>>();
        if (Program.DBAccess.Product.Get(idProduct) is null)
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

        // The whole submitted list goes to ReplaceAll with the route's product id. The reply is
        // built from the entities it returns rather than by echoing the request.
        var saved = Program.DBAccess.ProductCustomLicenseField.ReplaceAll(idProduct, body.Fields);
        r.ResponseData = saved.Select(ProductCustomLicenseFieldResponse.FromEntity).ToList();
        r.Success = true;
        return r;
    }
}
