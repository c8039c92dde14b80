// Stand-in for the sign-in of GSF.Web.Security. It sets the request's principal from HTTP Basic
// credentials checked against the config file's "Users" setting, a list of user:password:roles
// entries split by ';', the roles split by ','. A request without valid credentials gets a
// principal with no roles.
using System;
using System.Configuration;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;

namespace GSF.Web.Security
{
    public class AuthenticationHandler : DelegatingHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            request.GetRequestContext().Principal = GetPrincipal(request.Headers.Authorization);
            return base.SendAsync(request, cancellationToken);
        }

        private static IPrincipal GetPrincipal(AuthenticationHeaderValue authorization)
        {
            if (authorization?.Scheme == "Basic" && authorization.Parameter != null)
            {
                string[] credentials = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Parameter)).Split(new[] { ':' }, 2);

                foreach (string[] user in ConfigurationManager.AppSettings["Users"].Split(';').Select(entry => entry.Split(':')))
                {
                    if (credentials.Length == 2 && user[0] == credentials[0] && user[1] == credentials[1])
                        return new SecurityPrincipal(new GenericIdentity(user[0], "Basic"), user[2].Split(','));
                }
            }

            return new SecurityPrincipal(new GenericIdentity(""), new string[0]);
        }
    }

    public class SecurityPrincipal : GenericPrincipal
    {
        public SecurityPrincipal(IIdentity identity, string[] roles) : base(identity, roles)
        {
        }

        /// <summary>
        /// True when the user holds any role of a comma list such as "Administrator, Engineer".
        /// </summary>
        public override bool IsInRole(string role)
        {
            return role.Split(',').Any(name => base.IsInRole(name.Trim()));
        }
    }
}
