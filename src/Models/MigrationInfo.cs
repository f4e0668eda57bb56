namespace GarbeRen.Models
{
    /// <summary>
    /// What one migration was: stored as info.json beside its incremental databases.
    /// </summary>
    public class MigrationInfo
    {
        public string Server { get; set; }
        public int CredentialId { get; set; }
        public string Prefix { get; set; }
        public string PstFilePath { get; set; }
        public string UserEmail { get; set; }
        public bool Mails { get; set; }
        public bool Contacts { get; set; }
        public bool Calendar { get; set; }
        public bool Tasks { get; set; }
        public bool Notes { get; set; }
        public string LogFilePath { get; set; }
    }
}
