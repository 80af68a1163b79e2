namespace IrisUserAgent.Entities
{
    /// <summary>
    /// A resource as the IRIS API returns it.
    /// </summary>
    public class ResourceDTO
    {
        /// <summary>
        /// With no properties, deserializing keeps none of the resource's fields.
        /// </summary>
        public ResourceDTO()
        {
        }
    }
}
