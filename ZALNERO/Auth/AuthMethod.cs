namespace ZALNERO.Auth
{
    /// <summary>
    /// One tile of the authentication prompt: a user policy the workstation supports.
    /// </summary>
    public class AuthMethod
    {
        public string ID { get; set; }
        public string ForgotID { get; set; }
        public string RIPolicyID { get; set; }
        public string Title { get; set; }
        public string ImageURL { get; set; }
        public string MethodName { get; set; }
        public bool IsRequired { get; set; }
    }
}
