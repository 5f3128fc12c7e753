/*
 * Swashbuckle operation filter that marks protected actions in the generated OpenAPI document. An
 * action counts as protected when its filter descriptors include an AuthorizeFilter and no
 * allow-anonymous marker appears, either among its filters or in its endpoint metadata. Only then
 * does the operation get 401 and 403 responses and a Bearer security requirement. Every other
 * operation is left unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Authorization;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace net.xBei.WebApi.Filters
{
    public class AuthorizationHeaderParameterOperationFilter : IOperationFilter
    {
        public void Apply(OpenApiOperation operation, OperationFilterContext context)
        {
            var apiDescription = context.ApiDescription;
            IList<Microsoft.AspNetCore.Mvc.Filters.FilterDescriptor> filterDescriptors = apiDescription.ActionDescriptor.FilterDescriptors;

            bool hasAuthorizeFilter = filterDescriptors.Select(filterInfo => filterInfo.Filter)
               .Any(filter => filter is AuthorizeFilter);
            // Both places are checked, so an allow-anonymous marker is honoured whether it appears
            // as a filter or only as endpoint metadata.
            bool allowAnonymous = filterDescriptors.Select(filterInfo => filterInfo.Filter)
                .Any(filter => filter is IAllowAnonymousFilter) || apiDescription.ActionDescriptor.EndpointMetadata.Any(item => item is IAllowAnonymous);

            if (hasAuthorizeFilter && !allowAnonymous)
            {
                /*
                 "security": [
                              {
                                "Bearer": [
                                  "string"
                                ]
                              }
                            ],
                             * 
                 */

                operation.Parameters ??= new List<OpenApiParameter>();
                // A 401 or 403 response the operation already lists is kept.
                operation.Responses.TryAdd(StatusCodes.Status401Unauthorized.ToString(), new OpenApiResponse { Description = "Unauthorized" });
                operation.Responses.TryAdd(StatusCodes.Status403Forbidden.ToString(), new OpenApiResponse { Description = "Forbidden" });
                // Security may be null on a fresh operation, so a list is created before the
                // requirement is added.
                operation.Security ??= new List<OpenApiSecurityRequirement>();
                operation.Security.Add(new OpenApiSecurityRequirement {
                        {
                            new OpenApiSecurityScheme
                            {
                                // Points by id to a security scheme named "Bearer", which must be
                                // defined in the document for the reference to resolve; the empty
                                // array means no scopes are required.
                                Reference = new OpenApiReference{ Type = ReferenceType.SecurityScheme,Id = "Bearer"},
                                In = ParameterLocation.Header,
                                Name = "Authorization",
                                Type=SecuritySchemeType.ApiKey
                            }, Array.Empty<string>() }
                        });
            }

        }
    }
}
