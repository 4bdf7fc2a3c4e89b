/*
 * Holds one authentication policy's settings as a data object that can create its plugin through a
 * factory and can be copied or reset through ITransfer. The IAuthPolicy members are explicit
 * implementations backed by private fields, while Enabled, MethodType and the nullable options are
 * public properties. ShallowCopy builds a new UserPolicy field by field, DeepCopy hands back that
 * same copy, and Clear resets the identity and flag fields. Fetching an icon stream or loading
 * from settings throws NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ZALNERO.Interfaces;

namespace ZALNERO.Classes
{
    public class UserPolicy : IAuthPolicy, ITransfer
    {
        private string _policyID;
        private string _displayName;
        /// <summary>
        /// Unsigned, so a priority is never negative; Clear sets it back to 0.
        /// </summary>
        private uint _priority;
        private string _className;
        private bool _required;
        private bool _authenticated;
        private bool _passive;
        private bool _identifier;
        private bool _canChangeUser;
        private bool _requieresUI, _selfEnroll;
        /// <summary>
        /// Clear leaves this value in place, so a cleared policy keeps its kind.
        /// </summary>
        private PolicyType _policyKind;
        private string _UIIconURL;
        private bool _enabled;
        private string _methodType;
        /// <summary>
        /// Ids of related policies; ShallowCopy copies them and Clear resets them to empty strings.
        /// </summary>
        private string _forgotPolicyID, _riPolicyID;

        string IAuthPolicy.riPolicyID
        {
            get
            {
                return _riPolicyID;
            }
            set
            {
                _riPolicyID = value;
            }
        }

        string IAuthPolicy.forgotPolicyID
        {
            get
            {
                return _forgotPolicyID;
            }
            set
            {
                _forgotPolicyID = value;
            }
        }

        string IAuthPolicy.PolicyID
        {
            get
            {
                return _policyID;
            }
            set
            {
                _policyID = value;
            }
        }

        string IAuthPolicy.PolicyDisplayName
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

        uint IAuthPolicy.PolicyPriority
        {
            get
            {
                return _priority;
            }
            set
            {
                _priority = value;
            }
        }

        string IAuthPolicy.PolicyClassName
        {
            get
            {
                return _className;
            }
            set
            {
                _className = value;
            }
        }

        bool IAuthPolicy.Required
        {
            get
            {
                return _required;
            }
            set
            {
                _required = value;
            }
        }

        bool IAuthPolicy.Authenticated
        {
            get
            {
                return _authenticated;
            }
            set
            {
                _authenticated = value;
            }
        }

        bool IAuthPolicy.IsPassive
        {
            get
            {
                return _passive;
            }
            set
            {
                _passive = value;
            }
        }

        bool IAuthPolicy.IdentifiesUser
        {
            get
            {
                return _identifier;
            }
            set
            {
                _identifier = value;
            }
        }

        bool IAuthPolicy.CanChangeUser
        {
            get
            {
                return _canChangeUser;
            }
            set
            {
                _canChangeUser = value;
            }
        }

        bool IAuthPolicy.RequiresUI
        {
            get
            {
                return _requieresUI;
            }
            set
            {
                _requieresUI = value;
            }
        }

        bool IAuthPolicy.SupportsSelfEnrollment
        {
            get
            {
                return _selfEnroll;
            }
            set
            {
                _selfEnroll = value;
            }
        }

        PolicyType IAuthPolicy.PolicyKind
        {
            get
            {
                return _policyKind;
            }
            set
            {
                _policyKind = value;
            }
        }

        string IAuthPolicy.UIIconURL
        {
            get
            {
                return _UIIconURL;
            }
            set
            {
                _UIIconURL = value;
            }
        }

         public bool Enabled
        {
            get
            {
                return _enabled;
            }
            set
            {
                _enabled = value;
            }
        }

        public string MethodType
        {
            get
            {
                return _methodType;
            }
            set
            {
                _methodType = value;
            }
        }

        /// <summary>
        /// Nullable options where null means no value was set. ShallowCopy copies them as they are,
        /// and Clear leaves them untouched.
        /// </summary>
        public bool? ExpirationWarningEnabled
        {
            get;set;
        }
        public int? NumToChallenge
        {
            get;set;
        }
        public int? NumToChoose
        {
            get;set;
        }
        public bool? UseDefaultImagePool
        {
            get;set;
        }

        /// <summary>
        /// Clear does not touch this list, so a cleared policy keeps its image ids.
        /// </summary>
        public List<string> ImageIds
        {
            get;set;
        }
        public bool? NativePingMe { get; set; }
        /// <summary>
        /// Looks up _className for the given platform through the factory. If the created object is
        /// not an IAuthPlugin, the as cast returns null rather than throwing.
        /// </summary>
        IAuthPlugin IAuthPolicy.CreateInstance(string platform, IFactory factory)
        {
            return factory.InstantiateAPI(_className, platform) as IAuthPlugin;
        }

        /// <summary>
        /// Always throws NotSupportedException, so no stream is returned here; UIIconURL holds the
        /// icon's location instead.
        /// </summary>
        Stream IAuthPolicy.GetUIIcon(uint width, uint height)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Always throws NotSupportedException, so a policy is filled by setting its properties, as
        /// ShallowCopy does.
        /// </summary>
        bool IAuthPolicy.LoadFromSettings(ISettings settings)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns the ShallowCopy result unchanged, so this copy is no deeper than that one.
        /// </summary>
        object ITransfer.DeepCopy()
        {
            return ((ITransfer)this).ShallowCopy();
        }

        /// <summary>
        /// Copies every field except ImageIds, which stays null in the copy. IAuthPolicy fields go
        /// through the new object's interface setters.
        /// </summary>
        object ITransfer.ShallowCopy()
        {
            // Typed as IAuthPolicy because the explicit interface setters cannot be reached
            // through a UserPolicy variable.
            IAuthPolicy ret = new UserPolicy();

            ret.Authenticated = this._authenticated;
            ret.CanChangeUser = this._canChangeUser;
            ret.IdentifiesUser = this._identifier;
            ret.IsPassive = this._passive;
            ret.PolicyClassName = this._className;
            ret.PolicyID = this._policyID;
            ret.PolicyPriority = this._priority;
            ret.Required = this._required;
            ret.RequiresUI = this._requieresUI;
            ret.SupportsSelfEnrollment = this._selfEnroll;
            ret.UIIconURL= this._UIIconURL;
            ret.forgotPolicyID = this._forgotPolicyID;
            ret.riPolicyID = this._riPolicyID;
            ret.PolicyDisplayName = this._displayName;
            ret.PolicyKind = this._policyKind;
            // For these lines to compile through the IAuthPolicy variable, IAuthPolicy declares
            // Enabled, MethodType and the nullable options, which UserPolicy meets with its public
            // properties.
            ret.Enabled = this._enabled;
            ret.MethodType = this._methodType;
            ret.ExpirationWarningEnabled = this.ExpirationWarningEnabled;
            ret.NumToChallenge = this.NumToChallenge;
            ret.NumToChoose = this.NumToChoose;
            ret.UseDefaultImagePool = this.UseDefaultImagePool;
            ret.NativePingMe = this.NativePingMe;

            return ret;
        }

        /// <summary>
        /// Resets the class name, the id fields and the flags to empty strings, false or 0, so a
        /// later CreateInstance passes an empty class name to the factory. Display name, kind, icon
        /// URL, Enabled, MethodType, the nullable options and ImageIds keep their values.
        /// </summary>
        void ITransfer.Clear()
        {
            _authenticated = false;
            _canChangeUser = false;
            _identifier = false;
            _passive = false;
            _className = string.Empty;
            _policyID = string.Empty;
            _priority = 0;
            _required = false;
            _requieresUI = false;
            _selfEnroll = false;
            _forgotPolicyID = string.Empty;
            _riPolicyID = string.Empty;
        }
    }
}
