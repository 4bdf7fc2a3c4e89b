/*
 * Creates, deletes and changes passwords for accounts on the local machine through
 * System.DirectoryServices.AccountManagement, behind the ILocalAccountControl interface. Each
 * operation opens its own machine-scoped PrincipalContext and looks the user up by name. Create
 * and delete first call the private existence check, which opens a separate context of its own.
 */
using System;
using System.DirectoryServices.AccountManagement;
using ZALNERO.Interfaces;
using ZALNERO.RapidIdentityAPI;
using System.Collections.Generic;

namespace ZALNERO.Accounts.Windows
{
    public class LocalAccount : ILocalAccountControl
    {
        /// <summary>
        /// Reports whether a user with this name is found on the machine; the found principal is
        /// not kept.
        /// </summary>
        private bool UserExists(string Username)
        {
            using (PrincipalContext context = new PrincipalContext(ContextType.Machine))
            {
                UserPrincipal foundUsr = UserPrincipal.FindByIdentity(context, IdentityType.Name, Username);
                return foundUsr != null;
            }
        }

        /// <summary>
        /// Returns false only when no user matches the name; a rejected old password or a policy
        /// failure comes back as an exception from ChangePassword, not as false.
        /// </summary>
        bool ILocalAccountControl.Changepassword(string Username, string OldPassword, string NewPassword)
        {
            using (PrincipalContext context = new PrincipalContext(ContextType.Machine))
            {
                using (UserPrincipal foundUsr = UserPrincipal.FindByIdentity(context, IdentityType.Name, Username))
                {
                    if(foundUsr != null)
                    {
                        foundUsr.ChangePassword(OldPassword, NewPassword);
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// An existing name returns NoChange without touching that account, so its password is not
        /// reset.
        /// </summary>
        AcctState ILocalAccountControl.CreateAccount(string Username, string Password)
        {
            if (!UserExists(Username))
            {
                using (PrincipalContext context = new PrincipalContext(ContextType.Machine))
                {
                    using (UserPrincipal foundUsr = new UserPrincipal(context))
                    {
                        // Name and SamAccountName both take Username, so the account carries the
                        // same name the other methods search by.
                        foundUsr.Name = Username;
                        foundUsr.SamAccountName = Username;
                        foundUsr.SetPassword(Password);
                        foundUsr.Enabled = true;
                        foundUsr.PasswordNeverExpires = true;

                        try
                        {
                            foundUsr.Save();
                        }
                        catch(Exception ex)
                        {
                            // A failed Save is logged through a logger from a factory built with a
                            // null dictionary, then rethrown unchanged, so callers still see the
                            // original exception.
                            IFactory factory = new Factory((Dictionary<string, string>)null);
                            ILog log = factory.NewLogInstance();
                            log.Error("Failed to created/update local account " + ex.ToString() + " - trace: " + ex.StackTrace);
                            throw;
                        }
                        return AcctState.Created;
                    }
                }
            }
            return AcctState.NoChange;
        }

        bool ILocalAccountControl.DeleteAccount(string Username)
        {
            if (UserExists(Username))
            {
                using (PrincipalContext context = new PrincipalContext(ContextType.Machine))
                {
                    using (UserPrincipal foundUsr = UserPrincipal.FindByIdentity(context, IdentityType.Name, Username))
                    {
                        // This null test covers a user that is gone by the time of this second
                        // lookup in a new context.
                        if (foundUsr != null)
                        {
                            foundUsr.Delete();
                            return true;
                        }
                    }
                }
            }
            // Reached when the name is not found by either the pre-check or the second lookup.
            return false;
        }
    }
}
