/*
 * Describes one authentication method by its type string and enabled flag; most other settings are
 * nullable, so they stay null unless set.
 */
using System.Collections.Generic;

namespace ZALNERO.Communications {
    public class RestAuthMethod {

        public string type { get; set; }
        public bool enabled { get; set; }
        public bool? exposeAttributes { get; set; }
        public bool? allowChallengeDeferral { get; set; }
        public bool? expirationWarningEnabled { get; set; }
        public int? numToChallenge { get; set; }
        public int? numToChoose { get; set; }
        public bool? useDefaultImagePool { get; set; }
        /// <summary>
        /// imageIds starts null, not empty, because the constructor does not set it.
        /// </summary>
        public List<string> imageIds { get; set; }
        public bool? nativePingMe { get; set; }
        public int? expirationWarningDays { get; set; }
        public int? currentPasswordAgeDays { get; set; }
        public int? passwordMaximumAgeDays { get; set; }
        public bool? mustChange { get; set; }
        public string userAgreementId { get; set; }
        /// <summary>
        /// Like enabled, this flag is not nullable, so it is false unless set.
        /// </summary>
        public bool showUserAgreementEveryTime { get; set; }

        public RestAuthMethod () {
            
        }
    }
}
