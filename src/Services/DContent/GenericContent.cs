namespace IxlaVo.AspNetCore.Services.DContent
{
    /// <summary>
    /// Default/generic content object
    /// </summary>
    public class GenericContent
    {
        /// <summary>
        /// Id of the content
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// Slug associated with the content
        /// </summary>
        public string Slug { get; set; }

        /// <summary>
        /// Description of the content
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Indicate if the content is enabled ot not
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// List of tag accociated with the content
        /// </summary>
        public string Tags { get; set; }
    }
}
