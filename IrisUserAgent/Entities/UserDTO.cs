using System;

namespace IrisUserAgent.Entities
{
    /// <summary>
    /// Utilities.GetFullUserName takes FirstName, LastName and Email, falling back to Email when
    /// both names are blank.
    /// </summary>
    public class UserDTO
    {
        public int Id { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public OrganizationDTO Organization { get; set; }
        public bool IsProviderAdmin { get; set; }
        public bool IsLocal { get; set; }
        public Guid SecurityKey { get; set; }

        public UserDTO()
        {
        }
    }
}
