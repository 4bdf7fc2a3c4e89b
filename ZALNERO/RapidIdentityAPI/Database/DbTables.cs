/*
 * Declares the SQLite tables as sqlite-net entity classes: users and their names, policies with
 * their auth methods, a user-to-policy link table, and per-user key records. Relationships use
 * SQLiteNetExtensions attributes. Each ForeignKey column holds the parent's string id, and the
 * OneToMany and ManyToOne properties are filled or cascaded only by that library's WithChildren
 * calls, never by plain sqlite-net reads or writes. TotpKey and WebAuthnKey inherit their UserId
 * column from AuthMethods. No primary key is auto-incremented, so every id is a string the caller
 * must set.
 */
using System;
using System.Collections.Generic;
using SQLite;
using SQLiteNetExtensions.Attributes;

namespace ZALNERO.RapidIdentityAPI.Database
{
    /// <summary>
    /// This is an empty base with no columns, so it adds nothing to any table schema.
    /// </summary>
    public abstract class DbTable
    {

    }

    /// <summary>
    /// This class carries no Table attribute; its subclasses inherit the indexed UserId column,
    /// which links each TOTP or WebAuthn key row to a User.
    /// </summary>
    public class AuthMethods : DbTable
    {
        [ForeignKey(typeof(User))]
        [Indexed]
        public virtual string UserId { get; set; }
    }

    [Table("Users")]
    public class User : DbTable
    {
        [PrimaryKey]
        public string UserId { get; set; }
        /// <summary>
        /// MaxLength only sets the declared varchar size; SQLite itself does not reject longer
        /// values.
        /// </summary>
        [Indexed, MaxLength(321), NotNull]
        public string UserDistinguisher { get; set; }
        [Indexed, MaxLength(1024)]
        public string UserPrincipalName { get; set; }
        [Indexed, MaxLength(20), NotNull]
        public string UserSamAccountName { get; set; }
        public bool IsDisabled { get; set; }
        public bool IsLocked { get; set; }
        [NotNull]
        public DateTime LastRecordUpdateDate { get; set; }

        /// <summary>
        /// CascadeOperation.All makes the extension library's WithChildren insert, read and delete
        /// also act on the Username rows whose UserId matches.
        /// </summary>
        [OneToMany(CascadeOperations = CascadeOperation.All)]
        public List<Username> Usernames { get; set; }

    }

    [Table("Usernames")]
    public class Username : DbTable
    {
        /// <summary>
        /// The name itself is the primary key, so each name can belong to only one user, and
        /// inserting the same name twice fails. The Column attribute stores this property in a
        /// column called Username.
        /// </summary>
        [PrimaryKey, Indexed, MaxLength(1000)]
        [Column(name: "Username")]
        public string Name { get; set; }

        [ForeignKey(typeof(User))]
        public string UserId { get; set; }
        [ManyToOne]
        public User User { get; set; }
    }

 
    /// <summary>
    /// This link table has its own id and no relationship properties, so cascades from User or
    /// Policy never remove its rows.
    /// </summary>
    [Table("UserPolicies")]
    public class UserPolicy : DbTable
    {
        [PrimaryKey]
        public string UserPolicyId { get; set; }
        [ForeignKey(typeof(User))]
        [Indexed]
        public string UserId { get; set; }
        [ForeignKey(typeof(Policy))]
        public string PolicyId { get; set; }
    }

    [Table("Policies")]
    public class Policy : DbTable
    {
        [PrimaryKey, Indexed]
        public string PolicyId { get; set; }
        [NotNull]
        public string PolicyName { get; set; }
        public Int32 TotpWindowSize { get; set; }
        [OneToMany(CascadeOperations = CascadeOperation.All)]
        public List<AuthMethod> AuthMethods { get; set; }
    }

    [Table("AuthMethods")]
    public class AuthMethod : DbTable
    {
        [PrimaryKey]
        public string AuthMethodId { get; set; }
        [ForeignKey(typeof(Policy))]
        [Indexed]
        public string PolicyId { get; set; }
        [NotNull]
        public string AuthMethodName { get; set; }
        [NotNull]
        public Boolean AuthMethodEnabled { get; set; }
        [ManyToOne]
        public Policy Policy { get; set; }
    }

    /// <summary>
    /// Nothing here limits a user to one key row; the UserId index serves lookups by user.
    /// </summary>
    [Table("CryptographicKeys")]
    public class CryptographicKey : DbTable
    {
        [PrimaryKey]
        public string CryptographicKeyId { get; set; }
        [ForeignKey(typeof(User))]
        [Indexed]
        public string UserId { get; set; }
        [NotNull]
        public string AesKey { get; set; }
        [NotNull]
        public string HmacKey { get; set; }
    }

    [Table("TotpKeys")]
    public class TotpKey : AuthMethods
    {
        [PrimaryKey]
        public string TotpKeyId { get; set; }
        /// <summary>
        /// Seed, IV and MAC are all NotNull, so an insert fails unless all three strings are set.
        /// </summary>
        [NotNull]
        public string Seed { get; set; }
        [NotNull]
        public string IV { get; set; }
        [NotNull]
        public string MAC { get; set; }
    }

    [Table("WebAuthnKeys")]
    public class WebAuthnKey: AuthMethods
    {
        [PrimaryKey]
        public string WebAuthnKeyId { get; set; }
        [NotNull]
        public string WebAuthnKeyName { get; set; }
        [NotNull]
        public string CredentialId { get; set; }
        [NotNull]
        public string CredentialIdIV { get; set; }
        [NotNull]
        public string CredentialIdMAC { get; set; }
        [NotNull]
        public string PublicKey { get; set; }
        [NotNull]
        public string PublicKeyIV { get; set; }
        [NotNull]
        public string PublicKeyMAC { get; set; }
        /// <summary>
        /// DateTime is a value type, so NotNull never rejects an unset date; an unset field is
        /// stored as DateTime.MinValue.
        /// </summary>
        [NotNull]
        public DateTime RecordCreationDate { get; set; }
        [NotNull]
        public DateTime LastRecordAccessDate { get; set; }
    }


}
