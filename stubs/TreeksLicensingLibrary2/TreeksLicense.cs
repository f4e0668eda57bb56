// A stand-in for TreeksLicensingLibrary2 (the maker's licence client and its licence server),
// used because that library and its server are not served here. It never licenses: IsLicensed is
// always false and every online or offline activation is refused with a message, whatever the key,
// file, setting or date. The hardware id is computed from this machine.
using System.Security.Cryptography;
using System.Text;

namespace TreeksLicensingLibrary2
{
    public class HardwareID
    {
        public string get_ActualHardwareID(bool withDisk)
        {
            string machineId = "";
            foreach (var f in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
                if (machineId.Length == 0 && File.Exists(f)) machineId = File.ReadAllText(f).Trim();
            string seed = machineId + "|" + Environment.MachineName + "|" + Environment.ProcessorCount;
            if (withDisk)
                seed += "|" + string.Join(",", DriveInfo.GetDrives().Where(d => d.IsReady).Select(d => d.Name + d.TotalSize));
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(seed));
            return string.Join("-", Enumerable.Range(0, 4).Select(i => Convert.ToHexString(hash, i * 4, 4)));
        }
    }

    public class TreeksLicense
    {
        public const string Refusal = "The licence server cannot be reached from this installation, so the licence could not be activated. The program stays in demo mode.";

        public TreeksLicense(string productName) { }

        public bool IsLicensed => false;

        public Task<(bool Ok, string Message)> ActivateOnlineAsync(string key) =>
            Task.FromResult((false, string.IsNullOrWhiteSpace(key) ? "Please enter a licence key." : Refusal));

        public Task<(bool Ok, string Message)> ActivateOfflineAsync(string licenceFilePath) =>
            Task.FromResult((false, string.IsNullOrWhiteSpace(licenceFilePath) || !File.Exists(licenceFilePath)
                ? "Please select a valid licence file." : Refusal));
    }
}
