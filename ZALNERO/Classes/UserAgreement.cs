/*
 * Holds one user agreement's settings as a data object and turns its stored class name into a
 * plugin through a factory. Every member is an explicit IAuthAgreement implementation, so code
 * must hold the object as IAuthAgreement to read or set anything. The class name must be set
 * before CreateInstance is called.
 */
using ZALNERO.Interfaces;

namespace ZALNERO.Classes
{
    public class UserAgreement : IAuthAgreement
    {
        /// <summary>
        /// Backing fields start as null or false, and the setters accept any value without checks.
        /// </summary>
        private string _userAgreementId;
        private string _agreementDisplayName;
        private string _agreementClassName;
        private bool _enabled;
        private string _methodType;
        string IAuthAgreement.UserAgreementId
        {
            get
            {
                return _userAgreementId;
            }
            set
            {
                _userAgreementId = value;
            }
        }

        string IAuthAgreement.AgreementDisplayName
        {
            get
            {
                return _agreementDisplayName;
            }
            set
            {
                _agreementDisplayName = value;
            }
        }

        string IAuthAgreement.AgreementClassName
        {
            get
            {
                return _agreementClassName;
            }
            set
            {
                _agreementClassName = value;
            }
        }

        bool IAuthAgreement.Enabled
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

        string IAuthAgreement.MethodType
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

        bool IAuthAgreement.ShowUserAgreementEveryTime
        {
            get;set;
        }

        /// <summary>
        /// Passes the stored class name and the given platform to the factory. The as cast yields
        /// null instead of throwing when the created object is not an IAuthPlugin, so callers need
        /// to check the result.
        /// </summary>
        IAuthPlugin IAuthAgreement.CreateInstance(string platform, IFactory factory)
        {
            return factory.InstantiateAPI(_agreementClassName, platform) as IAuthPlugin;
        }
    }
}
