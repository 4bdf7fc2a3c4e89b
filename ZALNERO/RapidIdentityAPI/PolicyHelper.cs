/*
 * Reads numbered policy sections from settings and fills one IAuthPolicy per section from fixed
 * key names. The results are appended to the given policy collection in a single batch.
 */
using System;
using System.Collections.Generic;

using ZALNERO.Interfaces;

namespace ZALNERO.RapidIdentityAPI
{
    // helper class for creating a client policy 

    public static class PolicyHelper
    {
        public static void PoliciesFromSettings(IFactory factory, IAuthPolicies policies, ISettings settings, string section, string keyCountName, string keyMethod)
        {
            // A count of zero or less skips the loop and appends an empty sequence.
            int Count = settings.GetSettingAsInt32(section, keyCountName);

            List<IAuthPolicy> PolicyObjects = new List<IAuthPolicy>();

            for (int i = 1; i <= Count; i++)
            {
                // keyMethod is a format string with {0}: with Count 3 and "Method{0}", the
                // sections Method1, Method2 and Method3 are read, and absent sections are skipped.
                string sectionMethod = string.Format(keyMethod, i);

                if (settings.SectionExists(sectionMethod))
                {
                    IAuthPolicy Policy = factory.NewAuthPolicy();

                    Policy.PolicyClassName = settings.GetSettingAsString(sectionMethod, "PolicyClassName");

                    Policy.PolicyDisplayName = settings.GetSettingAsString(sectionMethod, "PolicyDisplayName");

                    Policy.PolicyID = settings.GetSettingAsString(sectionMethod, "PolicyID");

                    // Enum.Parse is case-sensitive and throws on a value that names no PolicyType;
                    // that stops the whole load before anything is appended.
                    Policy.PolicyKind = (PolicyType)Enum.Parse(typeof(PolicyType), settings.GetSettingAsString(sectionMethod, "PolicyKind"));

                    Policy.Required = settings.GetSettingAsBool(sectionMethod, "Required");

                    Policy.IsPassive = settings.GetSettingAsBool(sectionMethod, "IsPassive");

                    Policy.IdentifiesUser = settings.GetSettingAsBool(sectionMethod, "IdentifiesUser");

                    Policy.CanChangeUser = settings.GetSettingAsBool(sectionMethod, "CanChangeUser");

                    Policy.RequiresUI = settings.GetSettingAsBool(sectionMethod, "RequiresUI");

                    Policy.SupportsSelfEnrollment = settings.GetSettingAsBool(sectionMethod, "SupportsSelfEnrollment");

                    Policy.MethodType = settings.GetSettingAsString(sectionMethod, "MethodType");
                    Policy.forgotPolicyID = settings.GetSettingAsString(sectionMethod, "forgotPolicyID");

                    // Image is optional; without it UIIconURL keeps whatever value the new policy
                    // starts with.
                    if(settings.SettingExists(sectionMethod, "Image"))
                    {
                        Policy.UIIconURL = settings.GetSettingAsString(sectionMethod, "Image");
                    }

                    PolicyObjects.Add(Policy);
                }
            }

            // The list is handed over as an enumerator, only after every section has been read.
            policies.Append(PolicyObjects.GetEnumerator());

        }
    }
}
