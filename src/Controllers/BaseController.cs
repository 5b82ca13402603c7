/*
 * Provides two helpers that read a request header and pass its value to
 * TokenService.LoadFromToken, returning null when the header is missing or empty.
 */
using ValraNix.API.Entities;
using ValraNix.API.Services;
using ValraNix.API.Services.security;
using Microsoft.AspNetCore.Mvc;

namespace ValraNix.API.Controllers
{
    public class BaseController : Controller
    {
        /// <summary>
        /// Reads a header whose name comes from configuration.GetString, unlike GetTokenFromHeader,
        /// which always reads the Authorization header.
        /// </summary>
        protected Token UserInfo()
        {
            string value = HttpContext.Request.Headers[configuration.GetString(49733)];
            if (value != null && value.Length > 0)
            {
                return TokenService.LoadFromToken(value);
            }

            return null;
        }

        protected Token GetTokenFromHeader()
        {
            string value = HttpContext.Request.Headers["Authorization"];
            if (value != null && value.Length > 0)
            {
                return TokenService.LoadFromToken(value);
            }

            return null;
        }
    }
}
