/*
 * Serves the offline cache through one gate. Every public method goes through Run, which holds a
 * process-wide lock, opens a fresh connection to DatabasePath, creates the tables on the first
 * call and disposes the connection after the action. The Task-returning methods run that same
 * blocking work on the thread pool, so they wait on the same lock as the synchronous ones. Writes
 * that touch several tables run in one transaction, so a failure rolls back their partial changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using SQLite;

namespace ZALNERO.RapidIdentityAPI.Database
{
    /// <summary>
    /// The local cache for offline sign-in: users and their user names, offline policies, and the
    /// keys of the enrolled TOTP and FIDO methods, in an SQLite file in the install folder.
    /// </summary>
    public static class Database
    {
        public const string FILE_NAME = "ZALNERO.Offline.db";

        private static readonly object _lock = new object();
        /// <summary>
        /// This is set only after all eight CreateTable calls return. If one throws, the next call
        /// tries them all again, and CreateTable leaves tables that already exist and their rows in
        /// place.
        /// </summary>
        private static bool _tablesCreated;

        public static string DatabasePath => Path.Combine(Utilities.InstallFolder(), FILE_NAME);

        private static T Run<T>(Func<SQLiteConnection, T> action)
        {
            // One lock covers every call in the process, so reads and writes never overlap. A slow
            // query holds up every other caller.
            lock (_lock)
            {
                using (SQLiteConnection db = new SQLiteConnection(DatabasePath))
                {
                    // The tables are made once a process, on its first call.
                    if (!_tablesCreated)
                    {
                        db.CreateTable<User>();
                        db.CreateTable<Username>();
                        db.CreateTable<UserPolicy>();
                        db.CreateTable<Policy>();
                        db.CreateTable<AuthMethod>();
                        db.CreateTable<CryptographicKey>();
                        db.CreateTable<TotpKey>();
                        db.CreateTable<WebAuthnKey>();
                        _tablesCreated = true;
                    }
                    return action(db);
                }
            }
        }

        #region users

        public static Task<bool> SaveUserData(string userId, string distinguisher, string userPrincipalName, string samAccountName, List<string> usernames)
        {
            return Task.Run(() => Run(db =>
            {
                db.RunInTransaction(() =>
                {
                    // The old row is read before the replace so the disabled and locked flags
                    // survive a refresh. A user seen for the first time starts with both false.
                    User existing = db.Find<User>(userId);
                    db.InsertOrReplace(new User
                    {
                        UserId = userId,
                        UserDistinguisher = distinguisher ?? string.Empty,
                        UserPrincipalName = userPrincipalName,
                        UserSamAccountName = samAccountName ?? string.Empty,
                        IsDisabled = existing != null && existing.IsDisabled,
                        IsLocked = existing != null && existing.IsLocked,
                        LastRecordUpdateDate = DateTime.UtcNow
                    });
                    // The user's names are replaced as a whole. Names missing from the new list
                    // disappear, and a null list leaves the user with none.
                    db.Execute("DELETE FROM Usernames WHERE UserId = ?", userId);
                    // Names that differ only in case are stored once, with the first spelling
                    // kept. For example, ["Ann", "ANN", "ann2"] stores Ann and ann2.
                    foreach (string name in (usernames ?? new List<string>()).Distinct(StringComparer.OrdinalIgnoreCase))
                    {
                        db.InsertOrReplace(new Username { Name = name, UserId = userId });
                    }
                });
                // This returns true for every save that completes. A failure rolls back the
                // transaction and faults the task instead.
                return true;
            }));
        }

        /// <summary>
        /// The stored user name that matches the given one, ignoring case; null when none does.
        /// </summary>
        public static string FindLoginUsernameFor(string name)
        {
            // SQLite's NOCASE folds only ASCII letters. When several rows match, the first one
            // returned wins.
            return Run(db => db.Query<Username>("SELECT * FROM Usernames WHERE Username = ? COLLATE NOCASE", name)
                .Select(u => u.Name).FirstOrDefault());
        }

        /// <summary>
        /// As FindLoginUsernameFor; with matchLocalAccountName the name may also be the local
        /// Windows account made from a stored user name (letters, digits and '_', at most 19).
        /// </summary>
        public static string FindLoginUsernameForLocal(string name, bool matchLocalAccountName)
        {
            string found = FindLoginUsernameFor(name);
            if (found != null || !matchLocalAccountName || name == null)
            {
                return found;
            }
            return Run(db => db.Table<Username>().ToList()).Select(u => u.Name)
                .FirstOrDefault(n => string.Equals(LocalAccountName(n), name, StringComparison.OrdinalIgnoreCase));
        }

        private static string LocalAccountName(string name)
        {
            // Every character outside ASCII letters, digits and '_' is dropped, then the first 19
            // characters are kept.
            string local = Regex.Replace(name, "[^a-zA-Z0-9_]+", "");
            return local.Substring(0, Math.Min(19, local.Length));
        }

        /// <summary>
        /// The user that the stored user name belongs to, with its user names; null when unknown.
        /// </summary>
        public static User FindLoginUserFor(string username)
        {
            return Run(db =>
            {
                Username row = db.Query<Username>("SELECT * FROM Usernames WHERE Username = ? COLLATE NOCASE", username).FirstOrDefault();
                // The matching row's UserId leads to the user, and Usernames is filled by a second
                // query on the same connection while the lock is held.
                User user = row == null ? null : db.Find<User>(row.UserId);
                if (user != null)
                {
                    user.Usernames = db.Table<Username>().Where(u => u.UserId == user.UserId).ToList();
                }
                return user;
            });
        }

        public static Task<bool> UpdateUserStateForAsync(string userId, bool isDisabled)
        {
            // Returns true only when a row with that id exists. An unknown id changes nothing and
            // gives false.
            return Task.Run(() => Run(db =>
                db.Execute("UPDATE Users SET IsDisabled = ?, IsLocked = ?, LastRecordUpdateDate = ? WHERE UserId = ?",
                    isDisabled, !isDisabled, DateTime.UtcNow, userId) > 0));
        }

        #endregion

        #region policies

        public static void SavePolicy(string userId, Policy policy)
        {
            Run(db =>
            {
                db.RunInTransaction(() =>
                {
                    // The policy row is replaced whole. Its methods are then swapped for the given
                    // list, and each method object passed in is stamped with this PolicyId.
                    db.InsertOrReplace(policy);
                    db.Execute("DELETE FROM AuthMethods WHERE PolicyId = ?", policy.PolicyId);
                    foreach (AuthMethod method in policy.AuthMethods ?? new List<AuthMethod>())
                    {
                        method.PolicyId = policy.PolicyId;
                        db.InsertOrReplace(method);
                    }
                    // There is one link per user and policy, keyed as "userId|policyId", for
                    // example "u1|p7". Saving again replaces the link, and links of other users to
                    // the same policy stay.
                    db.InsertOrReplace(new UserPolicy { UserPolicyId = userId + "|" + policy.PolicyId, UserId = userId, PolicyId = policy.PolicyId });
                });
                return true;
            });
        }

        public static void DeletePolicyFor(string userId)
        {
            // Only the user's links are removed. The Policies and AuthMethods rows stay and may
            // still be linked to other users.
            Run(db => db.Execute("DELETE FROM UserPolicies WHERE UserId = ?", userId));
        }

        /// <summary>
        /// The user's cached policies, each with its methods.
        /// </summary>
        public static Task<List<Policy>> GetPoliciesForAsync(string userId)
        {
            return Task.Run(() => Run(db =>
            {
                // The join keeps only policies linked to this user. Each policy's methods then
                // come from one more query per policy.
                List<Policy> policies = db.Query<Policy>(
                    "SELECT p.* FROM Policies p JOIN UserPolicies up ON up.PolicyId = p.PolicyId WHERE up.UserId = ?", userId);
                foreach (Policy policy in policies)
                {
                    policy.AuthMethods = db.Table<AuthMethod>().Where(m => m.PolicyId == policy.PolicyId).ToList();
                }
                return policies;
            }));
        }

        #endregion

        #region keys

        public static Task<bool> SaveCryptographicKeyForAsync(CryptographicKey key)
        {
            return Task.Run(() => Run(db =>
            {
                db.RunInTransaction(() =>
                {
                    // The user keeps at most one key. The old rows are deleted and the new key is
                    // inserted in one transaction, so a failed insert leaves the previous key.
                    db.Execute("DELETE FROM CryptographicKeys WHERE UserId = ?", key.UserId);
                    db.Insert(key);
                });
                return true;
            }));
        }

        public static Task<CryptographicKey> FindCryptographicKeyForAsync(string userId)
        {
            return Task.Run(() => Run(db => db.Table<CryptographicKey>().Where(k => k.UserId == userId).FirstOrDefault()));
        }

        public static Task<bool> SaveAuthKeysForAsync<T>(T key) where T : AuthMethods, new()
        {
            // Inserts or replaces by the table's primary key, and returns true when a row was
            // written.
            return Task.Run(() => Run(db => db.InsertOrReplace(key) > 0));
        }

        public static Task<List<T>> FindAuthMethodKeysForAsync<T>(string userId) where T : AuthMethods, new()
        {
            // The table name comes from T's mapping, and the query filters on a UserId column, so
            // T's table must have one.
            return Task.Run(() => Run(db => db.Query<T>("SELECT * FROM " + db.GetMapping<T>().TableName + " WHERE UserId = ?", userId)));
        }

        public static Task<bool> IsTotpEnrolled(string userId)
        {
            return Task.Run(() => Run(db => db.Table<TotpKey>().Where(k => k.UserId == userId).Count() > 0));
        }

        public static Task<bool> IsFidoEnrolled(string userId)
        {
            return Task.Run(() => Run(db => db.Table<WebAuthnKey>().Where(k => k.UserId == userId).Count() > 0));
        }

        /// <summary>
        /// True once the user has no TOTP keys left, also when there were none: the enrollment app
        /// deletes before it hands out a new seed, the first time too.
        /// </summary>
        public static Task<bool> DeleteTotpKeysForAsync(string userId)
        {
            return Task.Run(() => Run(db => { db.Execute("DELETE FROM TotpKeys WHERE UserId = ?", userId); return true; }));
        }

        public static Task<List<WebAuthnKey>> GetFidoDeviceListForAsync(string userId)
        {
            return FindAuthMethodKeysForAsync<WebAuthnKey>(userId);
        }

        public static Task<bool> UpdateFidoAuthKeyNameForAsync(WebAuthnKey key)
        {
            // Only the name column changes. The result is false when no key has that id.
            return Task.Run(() => Run(db => db.Execute("UPDATE WebAuthnKeys SET WebAuthnKeyName = ? WHERE WebAuthnKeyId = ?",
                key.WebAuthnKeyName, key.WebAuthnKeyId) > 0));
        }

        public static Task<bool> DeleteFidoKeysUsingKeyIdAsync(string webAuthnKeyId)
        {
            // The key is removed by its id alone, whichever user it belongs to. The result is
            // false when nothing matched.
            return Task.Run(() => Run(db => db.Execute("DELETE FROM WebAuthnKeys WHERE WebAuthnKeyId = ?", webAuthnKeyId) > 0));
        }

        #endregion
    }
}
