namespace GarbeRen.Models
{
    /// <summary>
    /// The organisation's app registration and the admin account it signs in for.
    /// </summary>
    public class Credentials
    {
        public int Id { get; set; }
        public string TenantId { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string Username { get; set; }
    }
}
