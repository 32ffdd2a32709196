namespace API.Models
{
    /// <summary>
    /// API Model for name and value pairs
    /// </summary>
    public class PropertyNameValue
    {
        public string Name { get; set; }
        /// <summary>
        /// Value is typed as object, so its JSON type depends on what was assigned to it.
        /// </summary>
        public object Value { get; set; }
    }
}
