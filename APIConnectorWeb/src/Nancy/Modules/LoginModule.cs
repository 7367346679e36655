/*
 * Serves the web login page and handles form-based login and logout. The constructor registers
 * three routes that share the deploy settings (theme and auth configuration) and the
 * createErrorModel helper, which builds every login view model. GET shows the form with an empty
 * message. POST checks that auth is configured and both fields are filled, then calls
 * userManager.Logon and either signs the user in and redirects to /web or re-renders the form with
 * a message for the failure kind. Logout branches on the configured authentication type.
 */
using System;
using Nancy;
using Nancy.Responses;
using Nancy.Responses.Negotiation;
using Nancy.Authentication.Forms;

namespace APIConnectorWeb.Nancy.Modules
{
    public class LoginModule : WebAPIModuleBase
    {
        public LoginModule(Interfaces.IUserManager userManager, APIConnectorInterfaces.Interfaces.Connector_Services.ILogger logger, Services.Deploy.Deploy deploy)
            : base(deploy)
        {

            // Builds the login view model from the deploy theme and a message, so every rendering
            // of login.html gets the same theme.
            Func<string, PageModel.LoginPageModel> createErrorModel = delegate (string str)
            {
                // A null message becomes empty, so the view model always receives a string.
                if (str == null) str = "";
                return new PageModel.LoginPageModel(deploy.Theme, str);
            };

            this.Get["/web/login"] = _ =>
            {
                logger.Trace(this, "showing login page", AdditionalInfoBuilder.FromContext(this.Context));
                return this.View["login.html", createErrorModel("")];
            };

            this.Post["/web/login"] = _ =>
            {
                // Without an auth configuration no login can succeed, so this is checked before
                // the form is read.
                if (deploy.Auth == null)
                {
                    return this.View["login.html", createErrorModel("Authentication not enabled.")];
                }

                string username = Request.Form.username;
                string password = Request.Form.password;

                // Both fields must be non-empty; Logon is never called with a blank username or
                // password.
                if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
                {
                    return this.View["login.html", createErrorModel("Username or Password not specified.")];
                }

                Interfaces.ILogonResult logonResult = userManager.Logon(username, password);
                switch (logonResult.Type)
                {
                    case Interfaces.eLogonResultType.Success:
                        logger.Info(this, String.Format("User {0} logged in", logonResult.User.Name), AdditionalInfoBuilder.FromContext(this.Context));
                        // The remember checkbox chooses between a cookie valid for three days from
                        // now and one with no expiry date.
                        bool remember = Request.Form.remember;
                        Response response;
                        if (remember)
                        {
                            // Guid.Parse throws FormatException if the user's Guid string is not a
                            // valid GUID.
                            response = this.LoginAndRedirect(Guid.Parse(logonResult.User.Guid), DateTime.Now.AddDays(3), "/web");
                        }
                        else
                        {
                            response = this.LoginAndRedirect(Guid.Parse(logonResult.User.Guid), null, "/web");
                        }
                        return response;
                    // Failed and LockedOut both re-render the form, so the user stays on the login
                    // page.
                    case Interfaces.eLogonResultType.Failed:
                        string message1 = String.Format("login failed for user {0}", username);
                        logger.Info(this, message1, AdditionalInfoBuilder.FromContext(this.Context));
                        string msg1 = "Your login attempt has failed. The username or password may be incorrect, or there may be some other restriction on your login.";
                        return this.View["login.html", createErrorModel(msg1)];
                    case Interfaces.eLogonResultType.LockedOut:
                        // The lockout duration and attempt limit shown to the user come from
                        // userManager.
                        string message2 = String.Format("user {0} is locked out for {1} minutes", username, userManager.LockoutDelayMinutes);
                        logger.Info(this, message2, AdditionalInfoBuilder.FromContext(this.Context));
                        string msg2 = String.Format("Your account has been locked out due to {0} failed logon attempts. Please wait {1} minutes and try again.",
                                                    userManager.MaxFailedLogonCount, userManager.LockoutDelayMinutes);
                        return this.View["login.html", createErrorModel(msg2)];
                    default:
                        // Any result type not handled above is treated as an error.
                        throw new InvalidOperationException(String.Format("Unexpected loginResult type '{0}'", logonResult.Type));
                }
            };

                this.Get["/web/logout"] = _ =>
                {
                    switch (deploy.Auth.Type)
                    {
                        case Services.Deploy.eAuthType.FormsAuthentication:
                            logger.Info(this, string.Format("user logged out (FormsAuthentication)"), AdditionalInfoBuilder.FromContext(this.Context));
                            // Nancy forms auth clears the login cookie here, then redirects to the
                            // login page.
                            return this.LogoutAndRedirect("/web/login");

                        case Services.Deploy.eAuthType.WindowsAuthentication:
                            // Clears the user only for this request, then answers with a 303
                            // redirect to /web.
                            this.Context.CurrentUser = null;
                            logger.Info(this, string.Format("user logged out (WindowsAuthentication)"), AdditionalInfoBuilder.FromContext(this.Context));
                            return Response.AsRedirect("/web", RedirectResponse.RedirectType.SeeOther);

                        default:
                            // Any other auth type is not handled and throws.
                            throw new NotImplementedException(String.Format("Authentication type '{0}' not yet implemented", deploy.Auth.Type));
                    }

                };
            }

        }

    }
