// Stand-in for System.DirectoryServices.AccountManagement (Windows' local accounts) under Mono: the
// machine's accounts are files in ACCOUNTS_STANDIN_DIR (default ~/.accounts-standin), one per account,
// holding a salted PBKDF2 hash of the password. Only the members that part 005 and the credential
// provider call, declared on the classes that declare them in the framework.
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

[assembly: AssemblyVersion("4.0.0.0")]

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType { Machine = 0, Domain = 1, ApplicationDirectory = 2 }

    public enum IdentityType { SamAccountName = 0, Name = 1 }

    public class PasswordException : Exception
    {
        public PasswordException(string message) : base(message) { }
    }

    public class PrincipalContext : IDisposable
    {
        internal readonly string Folder;

        public PrincipalContext(ContextType contextType)
        {
            if (contextType != ContextType.Machine)
            {
                // This stub has only the machine context and throws for the others, whereas the
                // framework's PrincipalContext also opens Domain and ApplicationDirectory
                // contexts.
                throw new NotSupportedException("The stand-in keeps the machine's accounts only.");
            }

            Folder = Environment.GetEnvironmentVariable("ACCOUNTS_STANDIN_DIR")
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".accounts-standin");
            Directory.CreateDirectory(Folder);
        }

        public bool ValidateCredentials(string userName, string password)
        {
            UserPrincipal user = UserPrincipal.FindByIdentity(this, IdentityType.Name, userName);
            return user != null && user.Enabled == true && user.Matches(password);
        }

        public void Dispose() { }
    }

    public abstract class Principal : IDisposable
    {
        protected internal PrincipalContext Context;

        public string Name { get; set; }

        public string SamAccountName { get; set; }

        internal string FilePath => Path.Combine(Context.Folder, Name.ToLowerInvariant() + ".account");

        public abstract void Save();

        public void Delete() => File.Delete(FilePath);

        public void Dispose() { }
    }

    public abstract class AuthenticablePrincipal : Principal
    {
        internal string Salt;
        internal string Hash;

        public bool? Enabled { get; set; }

        public bool PasswordNeverExpires { get; set; }

        /// <summary>
        /// In the framework, a new password is checked against the password policy and applied to a
        /// saved account at once. Here only the salt and hash change in memory, with no policy
        /// check, so Save must follow.
        /// </summary>
        public void SetPassword(string newPassword)
        {
            byte[] salt = new byte[16];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(salt);
            }

            Salt = Convert.ToBase64String(salt);
            Hash = HashOf(newPassword);
        }

        public void ChangePassword(string oldPassword, string newPassword)
        {
            if (!Matches(oldPassword))
            {
                throw new PasswordException("The specified network password is not correct.");
            }

            SetPassword(newPassword);
            Save();
        }

        internal bool Matches(string password) => Hash != null && Hash == HashOf(password);

        private string HashOf(string password)
        {
            using (var kdf = new Rfc2898DeriveBytes(password ?? string.Empty, Convert.FromBase64String(Salt), 10000))
            {
                return Convert.ToBase64String(kdf.GetBytes(32));
            }
        }
    }

    public class UserPrincipal : AuthenticablePrincipal
    {
        public UserPrincipal(PrincipalContext context)
        {
            Context = context;
        }

        /// <summary>
        /// identityType is ignored here: the lookup always uses the file named from identityValue,
        /// while the framework matches on the given identity type.
        /// </summary>
        public static UserPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            var user = new UserPrincipal(context) { Name = identityValue };
            if (string.IsNullOrEmpty(identityValue) || !File.Exists(user.FilePath))
            {
                return null;
            }

            string[] fields = File.ReadAllText(user.FilePath).Split('\t');
            user.SamAccountName = fields[0];
            user.Salt = fields[1];
            user.Hash = fields[2];
            user.Enabled = fields[3] == "1";
            user.PasswordNeverExpires = fields[4] == "1";
            return user;
        }

        public override void Save()
        {
            File.WriteAllText(FilePath, string.Join("\t", SamAccountName ?? Name, Salt, Hash,
                Enabled == true ? "1" : "0", PasswordNeverExpires ? "1" : "0"));
        }
    }
}
