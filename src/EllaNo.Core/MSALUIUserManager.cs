using System;
using System.Security.Cryptography;

namespace EllaNo.Core
{
    /// <summary>
    /// This class implements the <see cref="IMSALUIUserManager" /> interface and serves as a facade
    /// for interacting with user-related operations using the Microsoft Authentication Library (MSAL) UI user registration.
    /// </summary>
    public class MSALUIUserManager : Interfaces.IMSALUIUserManager
    {
        // PIN password (Password for hashing, for matching user's entered PIN to the PIN's password's hash)
        private const Int32 PIN_PASSWORD_LENGTH = 16;

        public MSALUIUserManager()
        {
        }

        /// <summary>
        /// Initializes the MSAL UI user manager asynchronously.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> Initialize(Interfaces.TokenCacheAccessDelegate beforeAccess, Interfaces.TokenCacheAccessDelegate afterAccess)
        {
            return await MSALUIUserRegistration.InitializeCache(beforeAccess, afterAccess);
        }

        /// <summary>
        /// Registers a new user asynchronously using the MSAL UI user registration, populating a <see cref="RegisteredUser"/> object.
        /// </summary>
        public async System.Threading.Tasks.Task<Interfaces.RegisteredUser> RegisterUser()
        {
            Interfaces.RegisteredUser user = new Interfaces.RegisteredUser();
            (user.registrationStatus, user.email, user.firstName, user.lastName) = await MSALUIUserRegistration.RegisterUser();
            if (user.registrationStatus)
            {
                user.userName = user.email; // User name is email
                (user.PIN, user.hashPIN) = CreateUser();
            }
            return user;
        }

        /// <summary>
        /// Creates a new user with a hashed PIN and returns the created user.
        /// </summary>
        static private (string createdPIN, string hashedPIN) CreateUser()
        {
            // Generate PIN and hashed PIN
            String createdPIN = MSALUIUserManager.CreatePINPassword();
            String hashedPIN = PasswordPBKDF2Hasher.HashSHA256(createdPIN);

            return (createdPIN, hashedPIN);
        }

        /// <summary>
        /// Creates a new PIN password with a random combination of uppercase letters and numbers.
        /// </summary>
        static private string CreatePINPassword()
        {
            // Create a pinPassword of length 16.
            const String chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            Char[] stringChars = new Char[PIN_PASSWORD_LENGTH];

            for (int i = 0; i < stringChars.Length; i++)
            {
                stringChars[i] = chars[RandomNumberGenerator.GetInt32(chars.Length)];
            }

            return new String(stringChars);
        }
    }
}
