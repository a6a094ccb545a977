/*
 * Checks ModelState before each action it is applied to. When binding or validation has failed, it
 * replaces the action's result; valid requests pass through, and nothing is done after the action
 * runs.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Options;

namespace ServerSDK;

/// <summary>Hands an invalid ModelState to the InvalidModelStateResponseFactory that Program sets.</summary>
public sealed class ValidateModelFilter(IOptions<ApiBehaviorOptions> apiBehaviorOptions) : IActionFilter
{
    public void OnActionExecuting(ActionExecutingContext context)
    {
        if (context.ModelState.IsValid)
        {
            return;
        }

        // Setting Result short-circuits the pipeline, so the action body never runs.
        context.Result = apiBehaviorOptions.Value.InvalidModelStateResponseFactory(context);
    }

    public void OnActionExecuted(ActionExecutedContext context)
    {
    }
}
