using System;

namespace PridaNix.Models
{
    public sealed class LicenseInfo
    {
        public string LicenseKey { get; set; } = "";
        public LicenseEdition Edition { get; set; }
        public string CustomerName { get; set; } = "";
        public string CustomerEmail { get; set; } = "";
        public DateTime ExpirationDate { get; set; }
        public DateTime ActivationDate { get; set; }
        public int MaxActivations { get; set; } = 2;

        public bool IsExpired => DateTime.UtcNow.Date > ExpirationDate.Date;
        public int DaysRemaining => Math.Max(0, (ExpirationDate.Date - DateTime.UtcNow.Date).Days);

        public bool IsSuite { get; set; }

        public string EditionDisplay => Edition switch
        {
            LicenseEdition.Trial      => "Trial",
            LicenseEdition.Standard   => "Standard",
            LicenseEdition.Enterprise => "Enterprise",
            LicenseEdition.Pilot      => "Pilot",
            _ => "Unknown"
        };

        public string StatusDisplay => IsExpired
            ? "EXPIRED"
            : $"{DaysRemaining} day(s) remaining";
    }

    internal sealed class StoredLicense
    {
        public string Key { get; set; } = "";
        public string MachineFingerprint { get; set; } = "";
        public string Edition { get; set; } = "";
        public DateTime ActivatedOn { get; set; }
        public DateTime ExpirationDate { get; set; }
        public int MaxActivations { get; set; } = 2;
        public DateTime LastServerCheck { get; set; }
        public bool ServerValidated { get; set; }
        public bool IsSuite { get; set; }
    }
}
