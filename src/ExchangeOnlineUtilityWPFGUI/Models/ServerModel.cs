/*
 * Holds one mail server's connection settings, with every property marked [Required] so
 * DataAnnotations validation rejects missing values.
 */
using EllaNo.Core.Enums;
using System.ComponentModel.DataAnnotations;

namespace ExchangeOnlineUtilityWPFGUI.Models
{
    public class ServerModel : BaseModel
    {
        [Required]
        public string? HostName { get; set; }

        [Required]
        public string? IPV4Address { get; set; }

        /// <summary>
        /// The port numbers are nullable so that [Required] can detect an unset port instead of
        /// seeing a default of 0.
        /// </summary>
        [Required]
        public int? PopPortNumber { get; set; }

        [Required]
        public int? SmtpPortNumber { get; set; }

        /// <summary>
        /// An enum property is never null, so [Required] here always passes.
        /// </summary>
        [Required]
        public MailServerSecurityMode POP_SSL_TLS { get; set; }

        [Required]
        public MailServerSecurityMode SMTP_SSL_TLS { get; set; }

        [Required]
        public string? CertificatePath { get; set; }
        [Required]
        public string? CertificatePassword { get; set; }
    }
}
