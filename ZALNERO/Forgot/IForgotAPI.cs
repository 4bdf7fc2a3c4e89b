/*
 * Declares the forgot-password operations an implementation must provide, from initialising the
 * flow through authentication and reset to the password update, and every method takes the
 * settings object.
 */
using System.Net.Http;

using ZALNERO.Interfaces;

namespace ZALNERO.Forgot
{
    public interface IForgotAPI
    {
        /// <summary>
        /// Callers may omit IsEnable, which then defaults to false.
        /// </summary>
        ForgotInitResponse InitForgot(ISettings settings, bool IsEnable = false);

        ForgotAuthnStepOneResponse ForgotAuthnStepOne(IUser user, ISettings settings, ForgotAuthnStepOneRequest request);

        ForgotPasswordResetInitResponse ForgotResetInit(ISettings settings, ForgotPasswordResetInitRequest request);

        /// <summary>
        /// Uses the same request and response types as ForgotPasswordUpdate.
        /// </summary>
        ForgotPasswordUpdateResponse ForgotPasswordTest(ISettings settings, ForgotPasswordUpdateRequest request);

        ForgotPasswordUpdateResponse ForgotPasswordUpdate(ISettings settings, ForgotPasswordUpdateRequest request);

        ForgotPasswordChoiceResponse ForgotAuthnStepOneRevise(IUser user, ISettings settings, ForgotPasswordChoiceRequest request);
    }
}
