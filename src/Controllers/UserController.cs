/*
 * HTTP endpoints for user records: lookup by id or by email, listing, creation, password
 * replacement, deletion, and listing the subscriptions a user can access. Each action builds a
 * fresh Response wrapper and reads or writes through the static Program.DBAccess store. Failures
 * are reported inside the body: ErrorData carries a 404 or 400 code and Success is left unset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using ServerSDK;
using Models;

namespace ERPAPI.Controllers
{
    /// <summary>
    /// ServiceFilter resolves ValidateModelFilter from dependency injection, so that filter must be
    /// registered as a service.
    /// </summary>
    [ServiceFilter(typeof(ValidateModelFilter))]
    [ApiController]
    [Route("api/user")]
    public class UserController : ControllerBase
    {
        private readonly ILogger<UserController> _logger;

        public UserController(ILogger<UserController> logger)
        {
            _logger = logger;
        }

        [HttpGet("id/{gidUser}")]
        public Response<UserResponse> Get(Guid gidUser)
        {
            var response = new Response<UserResponse>();
            // The store returns null for an unknown id, which becomes a 404 error in the body.
            User u = Program.DBAccess.User.Get(gidUser);
            if (u == null)
            {
                response.ErrorData = new BackendError(404, "User not found.", null);
                return response;
            }

            response.ResponseData = UserResponse.FromEntity(u);
            response.Success = true;
            return response;
        }

        [HttpGet("email/{email}")]
        public Response<UserResponse> GetByEmail(string email)
        {
            var response = new Response<UserResponse>();
            User u = Program.DBAccess.User.FindByEmail(email);
            if (u == null)
            {
                response.ErrorData = new BackendError(404, "User not found.", null);
                return response;
            }

            response.ResponseData = UserResponse.FromEntity(u);
            response.Success = true;
            return response;
        }

        [HttpGet]
        public Response<List<UserResponse>> List()
        {
            var response = new Response<List<UserResponse>>();
            // Every stored user is mapped, so an empty store yields an empty list with Success
            // true.
            response.ResponseData = Program.DBAccess.User.List()
                .Select(UserResponse.FromEntity)
                .ToList();
            response.Success = true;
            return response;
        }

        [HttpPut]
        public Response<UserResponse> CreateNew([FromBody] CreateUserRequest body)
        {
            var response = new Response<UserResponse>();
            if (body == null)
            {
                response.ErrorData = new BackendError(400, "Request body is required.", null);
                return response;
            }

            // A null password is passed to the store as an empty string. Email and UserData go
            // through unchanged.
            Guid insertedId = Program.DBAccess.User.Add(body.Email, body.Password ?? string.Empty, body.UserData);
            // Guid.Empty marks a failed insert. In that case, and when the re-read finds nothing,
            // the response goes back with neither ResponseData nor ErrorData set.
            if (insertedId != Guid.Empty)
            {
                // The new user is read back so the reply shows what was stored rather than echoing
                // the request.
                User u = Program.DBAccess.User.Get(insertedId);
                if (u != null)
                {
                    response.ResponseData = UserResponse.FromEntity(u);
                    response.Success = true;
                }
            }

            return response;
        }

        [HttpPut("replacepassword/{gidUser}")]
        public Response<bool> ReplacePassword(Guid gidUser, [FromBody] ReplaceUserPasswordRequest body)
        {
            var response = new Response<bool>();
            // Null, empty or whitespace-only passwords are rejected here, whereas CreateNew
            // accepts a missing password.
            if (body == null || string.IsNullOrWhiteSpace(body.Password))
            {
                response.ErrorData = new BackendError(400, "Password is required.", null);
                return response;
            }

            // Success is true whatever the store returns, so callers must read ResponseData for
            // the store's own result.
            response.ResponseData = Program.DBAccess.User.UpdatePassword(gidUser, body.Password);
            response.Success = true;
            return response;
        }

        [HttpDelete("{gidUser}")]
        public Response<bool> Delete(Guid gidUser)
        {
            var response = new Response<bool>();
            // As in ReplacePassword, the store's boolean result goes into ResponseData while
            // Success is always true.
            response.ResponseData = Program.DBAccess.User.Delete(gidUser);
            response.Success = true;
            return response;
        }

        [HttpGet("{userId}/subscriptions")]
        public Response<List<UserSubscriptionAccessListItemResponse>> ListSubscriptions(Guid userId)
        {
            var response = new Response<List<UserSubscriptionAccessListItemResponse>>();
            // An unknown user gets a 404 here instead of an empty list.
            if (Program.DBAccess.User.Get(userId) == null)
            {
                response.ErrorData = new BackendError(404, "User not found.", null);
                return response;
            }

            // Products are loaded once and keyed by Id, so each access entry needs only a
            // dictionary lookup. ToDictionary throws if two products share an Id.
            Dictionary<Guid, Product> productById = Program.DBAccess.Product.List().ToDictionary(p => p.Id);
            List<UserSubscriptionAccessListItemResponse> list = new List<UserSubscriptionAccessListItemResponse>();
            foreach (UserAccess access in Program.DBAccess.UserAccess.ListByUser(userId))
            {
                // Each subscription is fetched separately, and an access entry whose subscription
                // is missing is skipped without an error.
                Subscription subscription = Program.DBAccess.Subscription.Get(access.IdSubscription);
                if (subscription != null)
                {
                    // If no product matches, product stays null and is passed to
                    // SubscriptionResponse.FromEntity as null.
                    productById.TryGetValue(subscription.IdProduct, out Product product);
                    list.Add(new UserSubscriptionAccessListItemResponse
                    {
                        AccessLevel = access.AccessLevel,
                        Subscription = SubscriptionResponse.FromEntity(subscription, product)
                    });
                }
            }

            response.ResponseData = list;
            response.Success = true;
            return response;
        }
    }
}
