namespace IrisUserAgent.Entities
{
    public class OrganizationDTO
    {
        public int Id { get; set; }

        /// <summary>
        /// A public parameterless constructor lets a JSON serializer create instances.
        /// </summary>
        public OrganizationDTO()
        {
        }
    }
}
