/*
 * Picks the IUserManager for the configured authentication type. None gives the default-admin
 * manager, and Windows authentication gives a WinAuthUserManager. Forms authentication builds a
 * FormsAuthUserManager from the forms users service, a password checker chosen by name and a new
 * UserLockoutManager. Any other type throws NotImplementedException. The forms manager runs
 * InitialLoad before it is returned, so user load and validation errors surface from Create
 * itself.
 */
using APIConnectorInterfaces.Interfaces.Connector_Services;
using APIConnectorWeb.Services.Deploy;
using APIConnectorWeb.Startup;
using System;

namespace APIConnectorWeb.Nancy.Users
{
    public static class UserManagerFactory
    {
        public static Interfaces.IUserManager Create(Services.Deploy.Authentication authentication, ProviderFactory providerFactory, bool enableUserManagement, ILogger logger)
        {
            switch (authentication.Type)
            {
                case Services.Deploy.eAuthType.None:
                    return new DefaultUserManager();

                case Services.Deploy.eAuthType.FormsAuthentication:
                    // enableUserManagement is passed only to the forms users service; the other
                    // authentication types ignore it.
                    var formUserService = providerFactory.GetFormsUsersService(enableUserManagement);
                    var passwordChecker = CreatePasswordChecker(authentication.FormsAuthentication, logger);
                    var userLockoutManager = new UserLockoutManager();
                    var manager = new FormsAuthUserManager(formUserService, passwordChecker, userLockoutManager, APIConnectorInterfaces.Helpers.Security.RandomNumberGenerator, logger);

                    manager.InitialLoad();

                    return manager;

                case Services.Deploy.eAuthType.WindowsAuthentication:
                    return new WinAuthUserManager(authentication.WindowsAuthentication, logger);
                default:
                    throw new NotImplementedException($"Unexpected auth type {authentication.Type}");
            }
        }

        /// <summary>
        /// Matches the configured name exactly and case-sensitively. An unrecognised or null name
        /// does not fail: it logs a warning and falls back to the salted PBKDF2 checker, which gets
        /// the same shared random number generator as the explicit case.
        /// </summary>
        private static Interfaces.IPasswordChecker CreatePasswordChecker(Services.Deploy.FormsAuthentication formsAuthentication, ILogger logger)
        {
            switch (formsAuthentication.PasswordChecker)
            {
                case "PlainTextPasswordChecker":
                    return new PlainTextPasswordChecker();
                case "SHA512PasswordChecker":
                    return new SHA512PasswordChecker();
                case "SaltedPBKDF2SHA1PasswordChecker":
                    return new SaltedPBKDF2SHA1PasswordChecker(APIConnectorInterfaces.Helpers.Security.RandomNumberGenerator);
                default:
                    logger.Warn(typeof(UserManagerFactory), $"PasswordChecker '{formsAuthentication.PasswordChecker}' not supported, using SaltedPBKDF2SHA1PasswordChecker");
                    return new SaltedPBKDF2SHA1PasswordChecker(APIConnectorInterfaces.Helpers.Security.RandomNumberGenerator);
            }
        }
    }
}
