/*
 * Plain data holder with three settable string properties and no behavior.
 */
namespace ZALNERO.Forgot
{
    public class ForgotPasswordAdditionalStep
    {
        public string type { get; set; }
        public string id { get; set; }

        public string policyId { get; set; }
    }
}
