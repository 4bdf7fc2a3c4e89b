/*
 * Holds one account's identity strings, flags, name list, role list, session settings and policy
 * objects, mostly behind an explicit IUser implementation plus three public lists. The constructor
 * runs IUser.Clear, which swaps in new empty settings and policy objects, while ITransfer.Clear
 * empties the current ones in place. ShallowCopy builds a fresh User and copies the strings and
 * counts across. DeepCopy starts from that copy and swaps in DeepCopy results for the settings,
 * the authenticated policies and the auth policy list.
 */
using ZALNERO.Interfaces;
using System;
using System.Collections.Generic;

namespace ZALNERO.Classes
{
    /// <summary>
    /// Account record; Clear in the constructor sets every field to its empty default.
    /// </summary>
    public class User : IUser, ITransfer
    {
        /// <summary>
        /// Field initializers run before this body, so the four lists already exist when Clear
        /// runs.
        /// </summary>
        public User()
        {
            (this as IUser).Clear();
        }

        string IUser.UserID 
        {
            get
            {
                return _userID;
            }

            set
            {
                _userID = value;
            }
        }

        string IUser.UserDisplayName 
        { 
            get
            {
                return _displayName;
            }

            set
            {
                _displayName = value;
            }
        }

        int IUser.AuthMethodCount
        {
            get
            {
                return _authMethodCount;
            }

            set
            {
                _authMethodCount = value;
            }
        }

        string IUser.MobileNumber
        {
            get
            {
                return _mobileNumber;
            }

            set
            {
                _mobileNumber = value;
            }
        }

        bool? IUser.IsPasswordChange
        {
            get
            {
                return _isPasswordChange;
            }

            set
            {
                _isPasswordChange = value;
            }
        }

        bool IUser.IsExpirationWarningEnabled
        {
            get
            {
                return _isExpirationWarningEnabled;
            }

            set
            {
                _isExpirationWarningEnabled = value;
            }
        }

        int IUser.ExpirationWarningDays
        {
            get
            {
                return _expirationWarningDays;
            }

            set
            {
                _expirationWarningDays = value;
            }
        }

        string IUser.KerberosName
        {
            get
            {
                return _kerberosName;
            }

            set
            {
                _kerberosName = value;
            }
        }

        string IUser.UserPrincipalName
        {
            get
            {
                return _upn;
            }

            set
            {
                _upn = value;
            }
        }

        string IUser.SamAccountName
        {
            get
            {
                return _adUsername;
            }

            set
            {
                _adUsername = value;
            }
        }

        string IUser.AlternateEmail
        {
            get
            {
                return _alternateEmail;
            }

            set
            {
                _alternateEmail = value;
            }
        }

        /// <summary>
        /// The getter returns the live list, so callers that add to it change this user directly.
        /// </summary>
        List<string> IUser.Usernames
        {
            get
            {
                return _usernames;
            }

            set
            {
                // Null is replaced by an empty list so Usernames is never null.
                _usernames = value ?? new List<string>();
            }
        }

        bool IUser.IsLocked
        {
            get 
            {
                return _isLocked;
            }

            set
            {
                _isLocked = value;
            }
        }

        bool IUser.IsDisabled
        {
            get
            {
                return _isDisabled;
            }
            set
            {
                _isDisabled = value;
            }
        }

        /// <summary>
        /// Builds new settings and policy objects, unlike ITransfer.Clear, which empties the
        /// existing ones in place; RoleIds is not touched here.
        /// </summary>
        void IUser.Clear()
        {
            _userID = String.Empty;
            _displayName = String.Empty;
            _mobileNumber = String.Empty;
            _kerberosName = String.Empty;
            _upn = String.Empty;
            _adUsername = String.Empty;
            _alternateEmail = String.Empty;
            // After ShallowCopy two users share one list, so clearing it here also empties the
            // other user's names.
            if (_usernames != null)
            {
                _usernames.Clear();
            }
            // Settings, authenticated policies and both policy lists are replaced rather than
            // emptied, so references taken earlier through SessionAccount or AuthenticatedWith
            // keep pointing at the old objects.
            _userProps = new Settings();
            _userAuthenticated = new UserPolicies();
            _authPolicies = new List<IAuthPolicies>();
            _forgotPolicies = new List<IAuthPolicies>();
            // IsPasswordChange is reset to false, not null, so a cleared user never reports an
            // unknown state.
            _isPasswordChange = new bool?(false);
            // AuthMethodCount and ExpirationWarningDays are not set here, so a later Clear keeps
            // their previous values.
            _isExpirationWarningEnabled = false;
            _isDisabled = false;
            _isLocked = false;
        }

        /// <summary>
        /// Each read returns whatever object the last IUser.Clear or DeepCopy stored, so cache it
        /// only until one of those runs.
        /// </summary>
        ISettings IUser.SessionAccount => _userProps;
        IAuthPolicies IUser.AuthenticatedWith => _userAuthenticated;

        public List<IAuthPolicies> AuthPolicies
        {
            get
            {
                return _authPolicies;
            }
            // Unlike the Usernames setter, this accepts null, and DeepCopy would then throw when
            // it calls ConvertAll.
            set
            {
                _authPolicies = value;
            }
        }

        public List<IAuthPolicies> ForgotPolicies
        {
            get
            {
                return _forgotPolicies;
            }
            set
            {
                _forgotPolicies = value;
            }
        }

        public List<string> RoleIds
        {
            get
            {
                return _roleIds;
            }
            set
            {
                _roleIds = value;
            }
        }

        /// <summary>
        /// Clears in place, so anything holding the same settings or policy objects sees them
        /// emptied.
        /// </summary>
        void ITransfer.Clear()
        {
            _userID = String.Empty;
            _displayName = String.Empty;
            _mobileNumber = String.Empty;
            _kerberosName = String.Empty;
            _upn = String.Empty;
            _adUsername = String.Empty;
            _alternateEmail = String.Empty;
            // The same list may be held by a shallow copy, which sees it emptied too.
            _usernames.Clear();
            // The flags, counts and the two policy lists are left as they are; only strings,
            // names, authenticated policies and settings are emptied.
            _userAuthenticated.Clear();
            (_userProps as ITransfer).Clear();
        }

        /// <summary>
        /// Replaces the shallow copy's settings, authenticated policies and auth policies with deep
        /// copies; other lists stay shared with the source.
        /// </summary>
        object ITransfer.DeepCopy()
        {
            // Starting from ShallowCopy gives a User whose constructor has already made fresh
            // settings and policy objects; those are overwritten just below.
            User user = (this as ITransfer).ShallowCopy() as User;

            // u is the same object as user; DeepCopy returns it through the IUser view.
            IUser u = user as IUser;
            user._userAuthenticated = (this._userAuthenticated as ITransfer).DeepCopy() as IAuthPolicies;
            // ConvertAll keeps the list order, and each element must implement ITransfer, since
            // the cast result is used without a null check.
            user._authPolicies = this._authPolicies.ConvertAll<IAuthPolicies>((s) => (s as ITransfer).DeepCopy() as IAuthPolicies);
            // Settings.DeepCopy round-trips through its text format, so the copy holds every value
            // as a string.
            user._userProps = (this._userProps as ITransfer).DeepCopy() as ISettings;
            // ForgotPolicies and RoleIds remain the empty lists made by the new User's
            // constructor.
            return u;
        }

        /// <summary>
        /// Usernames is assigned by reference, so both users share one list; flags, forgot policies
        /// and roles keep their defaults.
        /// </summary>
        object ITransfer.ShallowCopy()
        {
            // The constructor's Clear has already set the flags to false, so setting them is
            // skipped here and they keep those values.
            User ret = new User();
            (ret as IUser).UserID = this._userID;
            (ret as IUser).UserDisplayName = this._displayName;
            (ret as IUser).KerberosName = this._kerberosName;
            (ret as IUser).UserPrincipalName = this._upn;
            (ret as IUser).SamAccountName = this._adUsername;
            (ret as IUser).AlternateEmail = this._alternateEmail;
            (ret as IUser).Usernames = this._usernames;
            (ret as IUser).AuthMethodCount = this._authMethodCount;
            (ret as IUser).MobileNumber = this._mobileNumber;
            (ret as IUser).ExpirationWarningDays = this._expirationWarningDays;
            return ret;
        }

        /// <summary>
        /// Exposed as SessionAccount; replaced by IUser.Clear and DeepCopy, emptied in place by
        /// ITransfer.Clear.
        /// </summary>
        private ISettings _userProps;
        /// <summary>
        /// Exposed as AuthenticatedWith and handled the same way as the settings object.
        /// </summary>
        private IAuthPolicies _userAuthenticated;
        private string _userID;
        private string _displayName;
        private int _authMethodCount;
        private string _mobileNumber;
        private string _kerberosName;
        private string _alternateEmail;
        private string _upn;
        private string _adUsername;
        /// <summary>
        /// Nullable to match IUser.IsPasswordChange; Clear stores false in it, never null.
        /// </summary>
        private bool? _isPasswordChange;
        private bool _isExpirationWarningEnabled;
        private int _expirationWarningDays;
        private bool _isLocked;
        private bool _isDisabled;

        /// <summary>
        /// Initialized here so the constructor's Clear finds a list to empty; only the Usernames
        /// setter guards against a later null.
        /// </summary>
        private List<string> _usernames = new List<string>();
        private List<IAuthPolicies> _authPolicies = new List<IAuthPolicies>();
        private List<IAuthPolicies> _forgotPolicies = new List<IAuthPolicies>();
        private List<string> _roleIds = new List<string>();
    }
}
