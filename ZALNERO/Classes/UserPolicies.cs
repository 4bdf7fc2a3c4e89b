/*
 * Keeps an ordered list of IAuthPolicy objects and a separate list of IAuthAgreement objects under
 * a settable name. Lookups by policy ID, forgot-policy ID or method type compare lowercased
 * strings and return the first match or null. Count, Clear, Load and Remove work on policies
 * alone. Agreements are only added and read back through GetAgreement. ShallowCopy shares the same
 * policy objects, while DeepCopy asks each policy for its own ITransfer deep copy.
 */
using ZALNERO.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZALNERO.Classes
{
    public class UserPolicies : IAuthPolicies, ITransfer
    {
        private List<IAuthPolicy> _policies = new List<IAuthPolicy>();
        private List<IAuthAgreement> _agreements = new List<IAuthAgreement>();
        private string _name = string.Empty;

        int IAuthPolicies.Count
        {
            get
            {
                return _policies.Count;
            }
        }

        string IAuthPolicies.Name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
            }
        }

        /// <summary>
        /// Consumes the enumerator from its current position without resetting it, so an already
        /// advanced enumerator adds only the remaining items. Null entries are added as they are,
        /// unlike with the single-policy overload.
        /// </summary>
        void IAuthPolicies.Append(IEnumerator<IAuthPolicy> policies)
        {
            while(policies.MoveNext())
            {
                _policies.Add(policies.Current);
            }
        }
        /// <summary>
        /// Returns false and adds nothing for null. The catch also turns any exception from the
        /// list into false.
        /// </summary>
        bool IAuthPolicies.Append(IAuthPolicy policy)
        {
            try
            {
                if (policy != null)
                {
                    _policies.Add(policy);
                }
                return policy != null;
            }
            catch
            {
    return false;
            }
        }
        bool IAuthPolicies.Append(IAuthAgreement agreement)
        {
            try
            {
                if (agreement != null)
                {
                    _agreements.Add(agreement);
                }
                return agreement != null;
            }
            catch
            {
                return false;
            }
        }

        void IAuthPolicies.Clear()
        {
            _policies.Clear();
        }

        IEnumerator<IAuthPolicy> IAuthPolicies.GetEnumerator()
        {
            return (_policies.GetEnumerator());
        }

        /// <summary>
        /// Matches case-insensitively by lowering both sides; for example, "Otp" finds a policy
        /// whose PolicyID is "OTP".
        /// </summary>
        IAuthPolicy IAuthPolicies.GetPolicy(string ID)
        {
            string id = ID.ToLower();
            foreach(IAuthPolicy policy in _policies)
            {
                if (policy.PolicyID.ToLower() == id)
                {
                    return policy;
                }
            }
            return null;
        }

        IAuthPolicy IAuthPolicies.GetForgotPolicy(string ID)
        {
            string id = ID.ToLower();
            foreach (IAuthPolicy policy in _policies)
            {
                // Policies without a forgotPolicyID are skipped.
                if (policy.forgotPolicyID != null && policy.forgotPolicyID.ToLower() == id)
                {
                    return policy;
                }
            }
            return null;
        }

        IAuthPolicy IAuthPolicies.GetPolicyByMethod(string method)
        {
            string md = method.ToLower();
            foreach (IAuthPolicy policy in _policies)
            {
                if (policy.MethodType != null && policy.MethodType.ToLower() == md)
                {
                    return policy;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first agreement added, or null when there is none.
        /// </summary>
        IAuthAgreement IAuthPolicies.GetAgreement()
        {
            foreach(IAuthAgreement agreement in _agreements)
            {
                return agreement;
            }
            return null;
        }

        /// <summary>
        /// Replaces the policies but leaves the agreements and name untouched.
        /// </summary>
        void IAuthPolicies.Load(IEnumerator<IAuthPolicy> policies)
        {
            (this as IAuthPolicies).Clear();
            (this as IAuthPolicies).Append(policies);
        }

        bool IAuthPolicies.PolicyExists(string ID)
        {
            return (this as IAuthPolicies).GetPolicy(ID) != null;
        }

        bool IAuthPolicies.Remove(string ID)
        {
            string id = ID.ToLower();
            bool found = false;
            // Breaking right after Remove keeps the enumerator from advancing over the changed
            // list. Only the first match is removed.
            foreach (IAuthPolicy policy in _policies)
            {
                if (policy.PolicyID.ToLower() == id)
                {
                    _policies.Remove(policy);
                    found = true;
                    break;
                }
            }
            return found;
        }

        /// <summary>
        /// A copy that is not an IAuthPolicy becomes null through the as cast, and Append then
        /// drops it.
        /// </summary>
        object ITransfer.DeepCopy()
        {
            IAuthPolicies transfer = new UserPolicies();
            foreach (IAuthPolicy policy in _policies)
            {
                IAuthPolicy copyPolicy = (policy as ITransfer).DeepCopy() as IAuthPolicy;
                transfer.Append(copyPolicy);
            }

            return transfer;
        }

        /// <summary>
        /// Passes a fresh enumerator over this list, so the new instance holds the same policy
        /// references.
        /// </summary>
        object ITransfer.ShallowCopy()
        {
            UserPolicies transfer = new UserPolicies();
            (transfer as IAuthPolicies).Append(_policies.GetEnumerator());
            return transfer;
        }

        /// <summary>
        /// Clears the policies only.
        /// </summary>
        void ITransfer.Clear()
        {
            (this as IAuthPolicies).Clear();
        }
    }
}
