/*
 * Plain JSON shapes serialized with Newtonsoft: RecoveryPassword is the reset-init request body,
 * PasswordPost the verification request, and PasswordResult the verification reply carrying a
 * success flag and a claim.
 */
using System.Net.Http;
using ZALNERO.Auth.Password;
using ZALNERO.Interfaces;
using ZALNERO.RapidIdentityAPI;
using Newtonsoft.Json;

namespace ZALNERO.Server.Password {
    public class RecoveryPassword {
        public string currentPassword { get; set; }
        public string userId { get; set; }

    }
    internal class PasswordPost {
        public string target { get; set; }
        public string password { get; set; }
    }
    internal class PasswordResult {
        public bool success { get; set; }
        public string claim { get; set; }
    }
}
