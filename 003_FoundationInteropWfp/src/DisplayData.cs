namespace Foundation.Interop.Wfp
{
    /// <summary>
    /// Represents the display name and description of a WFP object.
    /// </summary>
    public sealed class DisplayData
    {
        /// <summary>
        /// Properties left unset stay null. Callers decide on default names.
        /// </summary>
        public DisplayData()
        {
        }

        public DisplayData(string name)
        {
            Name = name;
        }

        public DisplayData(string name, string description)
        {
            Name = name;
            Description = description;
        }

        /// <summary>
        /// Gets or sets the display name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the description.
        /// </summary>
        public string Description { get; set; }
    }
}
