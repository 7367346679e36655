/*
 * Declares the contracts for the web layer's sign-in and user handling. IP-based brute-force
 * protection keeps its failure records through a keyed failure store. Username-based lockout
 * limits repeated failed logons. Forms users are loaded and saved as a whole collection, and a
 * Reload event signals a fresh load. The user manager brings together lookup by guid, name or
 * token with creating, saving and deleting users, password and token generation, and logon. Logon
 * answers with an eLogonResultType and the user. Per-user settings are read and written with the
 * caller's current IP address.
 */
using System;
using System.Collections.Generic;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Interfaces.Connector_Interfaces;
using APIConnectorWeb.ApiTypes;
using APIConnectorWeb.Interfaces.ITask;
using APIConnectorWeb.Nancy.Users;
using APIConnectorWeb.Services.BruteForceProtection;



namespace APIConnectorWeb.Interfaces
{
    public interface IBruteForceProtector
    {

        bool IsLockedOut(string ip);

        /// <summary>
        /// Records a failed attempt for an IP along with the token involved; IsLockedOut and
        /// ClearFailures use the same IP key.
        /// </summary>
        void AddFailure(string ip, string token);

        void ClearFailures(string ip);

    }

    /// <summary>
    /// A keyed store of BruteForceFailures records; Count reports how many keys it holds.
    /// </summary>
    public interface IFailureStorer
    {

        int Count { get; }
        BruteForceFailures Get(string key);

        void Set(string key, BruteForceFailures failures);

        void Remove(string key);

    }

    public interface IFormsUserService
    {
        IEnumerable<FormsUser> Load();
        /// <summary>
        /// Takes the complete user list, matching Load which returns the complete list.
        /// </summary>
        void Save(IEnumerable<FormsUser> users);

        event ReloadEventHandler Reload;

    }

    public interface IFormsUserServicefactory
    {
        /// <summary>
        /// Both strings are passed through to pick and configure the store behind the created
        /// service.
        /// </summary>
        IFormsUserService Create(string connectionString, string configString );
    }



    /// <summary>
    /// T is covariant, so an IGenericCache&lt;string&gt; can be used where an
    /// IGenericCache&lt;object&gt; is expected.
    /// </summary>
    public interface IGenericCache<out T>
    {
       T Get();
    }

    public interface IIpFilter
    {
        /// <summary>
        /// The allowed addresses are passed on each call instead of being held by the filter.
        /// </summary>
        bool IsValid(string ipAddress, IEnumerable<string> validIpAddresses);
    }


    public delegate void RefreshEventHandler(object sender, EventArgs e);


    public interface ILogonResult
    {
        eLogonResultType Type { get; }
        IUser User { get; }
    }

    public interface IPasswordChecker
    {
        /// <summary>
        /// Tells whether stored passwords are hashes; CreateHash produces the stored form and Logon
        /// checks a password against a FormsUser.
        /// </summary>
        bool IsHashBased { get; }
        string CreateHash(string password);
        bool Logon(FormsUser user, string password);

    }

    public interface IPasswordGenerator
    {
        string GeneratePassword();
        string GenerateToken();
        void Cleanup();
    }

    public interface IPasswordHash
    {
        string CreateHash(string password);
        /// <summary>
        /// Checks a plaintext password against a previously created hash.
        /// </summary>
        bool ValidatePassword(string password, string correctHash);
    }



    public interface ISystemSettingsManager
    {
        API_SystemSettings Load();

        bool Validate(API_SystemSettings settings);

        void Save(API_SystemSettings settings);
    }

    public interface IUser
    {
        string Guid { get; }

        string Name { get; }

        string AccessToken { get; }
        bool IsAdmin { get; }

        IEnumerable<string> RolesAsArray();

        DateTime Expires { get; }
    }

    /// <summary>
    /// Lockout by username, with a failure limit and lockout length in minutes; the batch
    /// ClearFailedLogons overload clears many users in one call.
    /// </summary>
    public interface IUserLockoutManager
    {
        int MaxFailedLogonCount { get; }

        int LockoutDelayMinutes { get; }

        void AddFailedLogon(string username);

        void ClearFailedLogons(string username);

        void ClearFailedLogons(IEnumerable<string> usernames);

        bool IsLockedOut(string username);

        void Cleanup();
    }

    public interface IUserManager
    {

        IUser GetUserFromGuid(string guid);
        IUser GetUserFromName(string name);
        IUser GetUserFromToken(string token);

        IEnumerable<FormsUser> GetUsers();
        FormsUser CreateUser();

        string GeneratePassword();
        string GenerateToken();

        void SaveUser(FormsUser user);

        void Delete(string guid);

        /// <summary>
        /// The result tells apart a wrong password (Failed) from a blocked account (LockedOut), and
        /// gives the user on Success.
        /// </summary>
        ILogonResult Logon(string username, string password);
        int MaxFailedLogonCount { get; }

        int LockoutDelayMinutes { get; }

        event RefreshEventHandler Refresh;

        void Cleanup();
    }

    public interface IUserSettings
    {
        string AcceptedEulaVersion { get; set; }
        string AcceptedBetaEulaVersion { get; set; }
        bool AllowSensitiveContent { get; set; }
        IEnumerable<string> IpAddresses { get; set; }
    }

    public interface IUserSettingsManager
    {

        /// <summary>
        /// Every settings operation takes the caller's current IP address alongside the user id.
        /// </summary>
        IUserSettings GetSettings(string userId, string currentIpAddress);

        void SaveSettings(string userId, IUserSettings userSettings, string currentIpAddress);

        void DeleteAllSettings(string userId, string currentIpAddress);



    }

    /// <summary>
    /// Success is member 0, so an uninitialised eLogonResultType reads as Success.
    /// </summary>
    public enum eLogonResultType
    {
        Success,
        Failed,
        LockedOut
    }

}
